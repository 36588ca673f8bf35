/*
 * Runs the quest and shrine side of the rift walk on both client and host. On the client, quest
 * packets update journey and altar state, clickable objective volumes are rebuilt per run, and a
 * boss victory goes from admission to accepted grant to checkpointed XP, durable marker and ack.
 * On the host, each StepEndlessShrines call does one of three things: freeze one room's shrine
 * roll, publish one offer, or skip one room. ActivateShrine consumes an offer into a buff keyed by
 * kind, TickShrinesHost expires buffs, and ShrineSnapshot copies everything for publishing. Every
 * host shrine change bumps a checked revision and resets NextState to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService
{
    internal string QuestRun => _run;
    internal string QuestToken => _token;

    /// <summary>
    /// Returns true when the packet kind is a quest kind handled here, and false for any other kind
    /// so other handlers can take it. "questscene" and "queststate" both apply the scene; only
    /// "queststate" goes on to the journey handling below.
    /// </summary>
    private bool QuestClientPacket(RiftWalkPacket packet)
    {
        if (packet.kind == "questvictory")
        {
            ReceiveQuestVictory(packet);
            return true;
        }
        if (packet.kind is "questscene" or "queststate") ApplyQuestScene(packet);
        if (packet.kind == "questscene") return true;
        if (packet.kind == "questambush")
        {
            // The arrival cue plays at most once per run. _questAmbushCueRun records the run it
            // played for, and the cue needs preview 1, the inside phase and a ready local scene.
            if (Matches(packet) && packet.questPreview == 1 && _phase == "inside" &&
                (_localScene?.Ready ?? false) && _questAmbushCueRun != _run)
            {
                _questAmbushCueRun = _run;
                QuestAmbushDirector.PlayArrivalCue(_localScene!.RoomPoint(0, QuestObjectivePoint(1, 0)));
                Feedback(L.Wire("War cries echo through the mine. Get back to the entrance portal!"));
            }
            return true;
        }
        if (packet.kind == "questresolved")
        {
            // Only the local player's character id is checked here; there is no run or token match
            // as with the other kinds.
            if (packet.character == Player.m_localPlayer?.GetPlayerID())
                QuestAltarService.RecoveredAcknowledged(packet.run, packet.token, packet.questAttempt);
            return true;
        }
        if (packet.kind == "questgrant")
        {
            if (Matches(packet) && packet.questPreview == 3)
                QuestAltarService.Granted(packet.run, packet.token, packet.questAttempt);
            return true;
        }
        if (packet.kind != "queststate") return false;
        // Runs before the revision test so that a character switch first resets _questJourney. The
        // incoming revision is then compared against a fresh journey rather than the previous
        // character's.
        SelectQuestCharacter();
        // A packet for another character, one without a journey, or one whose revision is not
        // strictly newer is ignored but still consumed. Duplicate or stale states therefore change
        // nothing.
        if (packet.character != Player.m_localPlayer?.GetPlayerID() || packet.questJourney is null ||
            packet.questJourney.revision <= _questJourney.revision) return true;
        _questJourney = packet.questJourney;
        _questRetained = Array.ConvertAll(packet.questRetained, state => state.Copy());
        QuestAltarService.Acknowledged(_questJourney.run, _questJourney.attempt, _questJourney.used);
        // UseQuestObjective sets this pending flag when the altar objective is used before the
        // reward is ready. The altar opens once, when a journey for the current run reports
        // RewardReady, and the flag is cleared first.
        if (_questAltarOpenPending == _run && _questJourney.run == _run && _questJourney.RewardReady)
        {
            _questAltarOpenPending = "";
            QuestAltarService.Open();
        }
        return true;
    }

    /// <summary>
    /// Resets client journey state when the local player id changes (no player counts as 0) or when
    /// SelectQuestRecoveryContext returns true. Victory state is kept if the admission belongs to
    /// the same character.
    /// </summary>
    private void SelectQuestCharacter()
    {
        var character = Player.m_localPlayer?.GetPlayerID() ?? 0L;
        var recovery = SelectQuestRecoveryContext();
        if (_questClientCharacter == character && !recovery) return;
        _questRetained = Array.Empty<QuestRetainedState>();
        _questRecoveryEntry = null;
        _questClientCharacter = character;
        _questJourney = new QuestJourneyState();
        _nextQuestSync = 0;
        if (_questVictoryAdmission?.character != character) ClearQuestVictory();
    }

    /// <summary>
    /// Does nothing unless the player is inside this run's ready scene, alive, not teleporting, and
    /// free of blocking UI. The result does not come back directly; it arrives later through quest
    /// packets.
    /// </summary>
    internal void UseQuestObjective(int quest, int objective, string run)
    {
        var local = Player.m_localPlayer;
        if (run != _run || _phase != "inside" || !LocalReady || !HasMarker ||
            CurrentQuestPreview != quest || local == null || local.IsDead() || local.IsTeleporting() ||
            Beyond.Plugin.Integration.RevivalPlayer.BlocksActions(local) ||
            Beyond.Plugin.Integration.MenuInput.OtherUi ||
            PassiveTree.UI.TreeWindow.IsOpen) return;
        // Quest 3 objective 1 is the altar. If the reward for this run is already ready, the altar
        // opens locally without a request. Otherwise the open is remembered so the next qualifying
        // queststate opens it.
        if (quest == 3 && objective == 1 &&
            _questJourney.RewardReady && _questJourney.run == _run) { QuestAltarService.Open(); return; }
        if (quest == 3 && objective == 1) _questAltarOpenPending = _run;
        var packet = Local("questuse");
        // The objective index travels in the actor field of the "questuse" request.
        packet.actor = objective;
        Request(packet); Feedback(L.Wire("Examining the mission objective…"));
    }

    /// <summary>
    /// Client-side objective volumes for the current quest scene. Using one only
    /// sends a request; the volumes are rebuilt when the run changes and destroyed
    /// when the quest scene is no longer ready.
    /// </summary>
    private void QuestInteractionsTick()
    {
        var ready = _phase == "inside" && LocalReady && HasMarker && _localScene is not null &&
            CurrentQuestPreview > 0;
        // Leaving the ready state or changing run destroys every volume. Setting
        // _questInteractionsRun to "" is what triggers the rebuild below.
        if (!ready || _questInteractionsRun != _run)
        {
            foreach (var o in _questInteractions) if (o != null) UnityEngine.Object.Destroy(o);
            _questInteractions.Clear();
            _questInteractionsRun = "";
        }
        if (!ready) return;
        if (_questInteractionsRun.Length == 0)
        {
            var preview = CurrentQuestPreview;
            // Preview 1 builds only objective 0. Any other preview builds only objective 1,
            // because the loop runs from 1 while below 2.
            for (var objective = preview == 1 ? 0 : 1; objective < (preview == 1 ? 1 : 2); objective++)
                CreateQuestInteraction(preview, objective);
            _questInteractionsRun = _run;
            // The active state is applied straight away and a sync is sent once per rebuild. Later
            // ticks only refresh the active state.
            UpdateQuestInteractions();
            QuestSync();
            return;
        }
        UpdateQuestInteractions();
    }

    /// <summary>
    /// Places a box collider at the objective point in room 0, with its size and offset chosen by
    /// preview. For example, preview 2 gets a 2.2 by 2.2 by 0.35 box centred 1.1 up and 2.4 back.
    /// </summary>
    private void CreateQuestInteraction(int preview, int objective)
    {
        var volume = new GameObject("Beyond quest objective");
        volume.layer = LayerMask.NameToLayer("piece");
        _questInteractions.Add(volume);
        volume.transform.position = _localScene!.RoomPoint(0, QuestObjectivePoint(preview, objective));
        volume.transform.rotation = _localScene.RoomRotation(0) * (preview == 1 ?
            Quaternion.Euler(0, 12, 0) : Quaternion.identity);
        var collider = volume.AddComponent<BoxCollider>();
        collider.size = preview == 2 ? new Vector3(2.2f, 2.2f, .35f) :
            preview == 1 ? new Vector3(.75f, .38f, 1.9f) : new Vector3(3.8f, 1.6f, 2.2f);
        collider.center = new Vector3(0, preview == 2 ? 1.1f : preview == 1 ? .17f : 1f,
            preview == 2 ? -2.4f : 0);
        volume.AddComponent<QuestObjectiveInteraction>().Configure(this, preview, objective, _run);
        if (preview != 1) return;
        // For preview 1, the first layout piece named foreman_book_cover also gets a child
        // collider that is padded 0.04 in each dimension and centred at half its height.
        foreach (var piece in QuestLandscapeLayout.For(1).Pieces)
        {
            if (piece.Asset != "foreman_book_cover") continue;
            var book = new GameObject("Foreman's book interaction") { layer = volume.layer };
            // The child is parented without keeping world position, and its world pose is then set
            // explicitly from room 0.
            book.transform.SetParent(volume.transform, false);
            book.transform.position = _localScene.RoomPoint(0, new Vector3(piece.X,
                QuestLandscapeLayout.For(1).FloorHeight(piece.X, piece.Z) + piece.Y, piece.Z));
            book.transform.rotation = _localScene.RoomRotation(0) * Quaternion.Euler(0, piece.Yaw, 0);
            var bookCollider = book.AddComponent<BoxCollider>();
            bookCollider.size = new Vector3(piece.Width + .04f, piece.Height + .04f, piece.Depth + .04f);
            bookCollider.center = Vector3.up * (piece.Height * .5f);
            break;
        }
    }

    private void UpdateQuestInteractions()
    {
        // Nothing is active during a recovery visit. For preview 3, volumes are active only while
        // the journey is for this run, objective bit 0 is set, and the reward is neither used nor
        // being claimed. Other previews stay active until the interaction has been used in the
        // current scene run.
        var active = !_questRecoveryVisit && (CurrentQuestPreview == 3 ?
            _questJourney.run == _run && (QuestObjectives & 1) != 0 && !_questJourney.used &&
            !_questJourney.claiming : _questSceneRun != _run || !_questInteractionUsed);
        // Only objects whose active state differs are toggled.
        foreach (var o in _questInteractions) if (o != null && o.activeSelf != active) o.SetActive(active);
    }

    /// <summary>
    /// Resets all quest state, client and host participants alike. Zeroing _questClientCharacter
    /// makes the next SelectQuestCharacter with a real player id rebuild the journey.
    /// </summary>
    private void ClearQuestJourney()
    {
        ClearQuestRecoveryContext();
        ClearQuestVictory();
        foreach (var o in _questInteractions) if (o != null) UnityEngine.Object.Destroy(o);
        _questInteractions.Clear();
        _questInteractionsRun = _questAmbushCueRun = _questSceneRun = _questAltarOpenPending = "";
        _questCageOpen = _questForgeOpen = _questMinerArrived = _questBalrogShielded =
            _questInteractionUsed = _questMinerFinishing = false;
        _questParticipants.Clear();
        _questJourney = new QuestJourneyState();
        _questRecoveryVisit = false;
        _nextQuestSync = 0;
        _questClientCharacter = 0;
    }

    /// <summary>
    /// Records the victory packet this client expects, only for preview 3 outside recovery visits.
    /// A different identity restarts progress (not saved, XP remaining -1); the same identity keeps
    /// partial XP progress across repeated admissions.
    /// </summary>
    private void RememberQuestVictoryAdmission(Player player)
    {
        if (CurrentQuestPreview != 3 || _questRecoveryVisit) return;
        var admission = Local("questvictory");
        admission.character = player.GetPlayerID();
        admission.world = World;
        admission.questPreview = 3;
        if (_questVictoryAdmission is null || !SameVictory(admission, _questVictoryAdmission))
        {
            _questVictorySaved = false;
            _questVictoryXpRemaining = -1;
        }
        _questVictoryAdmission = admission;
    }

    /// <summary>
    /// Compares identity fields only. Kind, preview and XP amount are not part of the match.
    /// </summary>
    private static bool SameVictory(RiftWalkPacket a, RiftWalkPacket b) =>
        a.world == b.world && a.character == b.character && a.run == b.run &&
        a.token == b.token && a.hash == b.hash && a.slot == b.slot && a.participant == b.participant;

    /// <summary>
    /// Drops any grant that is not for this character and world, is not a preview-3 defeated-boss
    /// grant outside recovery, or was not admitted. While a grant is pending, a later one must
    /// match it exactly, including its XP amount.
    /// </summary>
    private void ReceiveQuestVictory(RiftWalkPacket grant)
    {
        var local = Player.m_localPlayer;
        var admission = _questVictoryAdmission;
        if (local == null || grant.character != local.GetPlayerID() || grant.world != World ||
            grant.questPreview != 3 || grant.questRecovery ||
            !grant.questBossDefeated || admission is null || !SameVictory(grant, admission) ||
            (_pendingQuestVictory is not null && (!SameVictory(grant, _pendingQuestVictory) ||
                grant.questVictoryXp != _pendingQuestVictory.questVictoryXp))) return;
        // A repeat grant after the durable save, with the marker key present, is only acknowledged
        // again and grants nothing.
        if (_questVictorySaved && local.HaveUniqueKey("mellarel.beyond.quest.balrog-defeated.v1"))
        {
            AckQuestVictory(grant);
            return;
        }
        // The first accepted grant stays pending; identical later grants do not replace it.
        _pendingQuestVictory ??= grant;
    }

    /// <summary>
    /// Tries to resume one exact admitted quest-Balrog victory on this quest character.
    /// The private in-save marker is the durable tombstone that stops a corrected
    /// second authoritative ack from rewarding it again; a failed exchange resumes.
    /// </summary>
    private void QuestVictoryTick(Player player)
    {
        var grant = _pendingQuestVictory;
        if (grant is null || _disposed || grant.world != World ||
            grant.character != player.GetPlayerID() || Now < _questVictoryRetry) return;
        // The retry time is set before the save and defer checks, so a refused save or a deferral
        // waits 2 seconds before the next attempt.
        _questVictoryRetry = Now + 2;
        if (!BankCharacterCheckpoint.CanSave(player)) return;
        // When Defer returns true, the checkpoint runs later through the callback instead of now.
        if (ServerCharacterOperations.Defer(player, "quest-balrog-victory",
            () => CheckpointQuestVictory(player, grant))) return;
        CheckpointQuestVictory(player, grant);
    }

    private void CheckpointQuestVictory(Player player, RiftWalkPacket grant)
    {
        // These checks are repeated because this may run deferred. ReferenceEquals confirms the
        // same grant is still the pending one.
        if (_disposed || !ReferenceEquals(_pendingQuestVictory, grant) ||
            player != Player.m_localPlayer ||
            grant.character != player.GetPlayerID() || grant.world != World ||
            !BankCharacterCheckpoint.CanSave(player)) return;
        try
        {
            // -1 means not started. The amount is taken from the grant once and then kept across
            // retries.
            if (_questVictoryXpRemaining < 0) _questVictoryXpRemaining = grant.questVictoryXp;
            // At most four chunks of up to 5000 are granted per attempt. For example, 23000 XP
            // grants 20000 and returns with 3000 left; the next attempt, at least 2 seconds later,
            // grants the last 3000.
            for (var i = 0; i < 4 && _questVictoryXpRemaining > 0; i++)
            {
                var amount = Math.Min(_questVictoryXpRemaining, 5000);
                _questVictoryXpRemaining -= amount;
                if (!BeyondSpatialIsolation.GrantQuestVictoryXp(amount))
                {
                    // A refused chunk is added back and the attempt stops, so the same amount is
                    // tried again next time.
                    _questVictoryXpRemaining += amount;
                    return;
                }
            }
            if (_questVictoryXpRemaining > 0) return;
            // The marker and save happen only after all XP is granted. The ack waits for the
            // durable callback, which repeats the identity checks before clearing the pending
            // grant.
            player.AddUniqueKey("mellarel.beyond.quest.balrog-defeated.v1");
            BankCharacterCheckpoint.Save(player);
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (_disposed || !ReferenceEquals(_pendingQuestVictory, grant) ||
                    player != Player.m_localPlayer ||
                    grant.character != player.GetPlayerID() || grant.world != World) return;
                _pendingQuestVictory = null;
                _questVictorySaved = true;
                AckQuestVictory(grant);
            });
        }
        catch (Exception ex)
        {
            // The grant stays pending after an exception, so a later tick retries it.
            _log.LogWarning("Quest Balrog victory checkpoint pending; no acknowledgement: " +
                ex.GetBaseException().Message);
        }
    }

    private void AckQuestVictory(RiftWalkPacket grant)
    {
        // The ack echoes only the identity fields that SameVictory compares.
        Request(new RiftWalkPacket
        {
            kind = "questvictoryack", world = grant.world, character = grant.character,
            run = grant.run, token = grant.token, hash = grant.hash, slot = grant.slot,
            participant = grant.participant
        });
    }

    private void AcceptQuestVictoryAck(long peer, RiftWalkPacket packet)
    {
        // On the host, an ack counts only when it comes from a peer whose connected character
        // matches both the packet and that peer's participant record, and it names the stored
        // victory. Clearing BossVictory marks it acknowledged.
        if (!PlayerFor(peer, out var character, out _, out _) || character != packet.character ||
            !_questParticipants.TryGetValue(peer, out var participant) ||
            participant.Character != character || participant.BossVictory is null ||
            !SameVictory(packet, participant.BossVictory)) return;
        participant.BossVictory = null;
    }

    private void ClearQuestVictory()
    {
        _questVictoryAdmission = null;
        _pendingQuestVictory = null;
        _questVictoryRetry = 0;
        _questVictorySaved = false;
        _questVictoryXpRemaining = -1;
    }

    /// <summary>
    /// Server-only. Uses the first paid, planned, non-resetting session for the run.
    /// </summary>
    internal bool TryRewardBossTier(string run, out int tier)
    {
        tier = 0;
        if (ZNet.instance?.IsServer() != true || _disposed) return false;
        var session = _sessions.Values.FirstOrDefault(s =>
            s.Run == run && s.Paid && s.Plan is not null && !s.Resetting);
        var runtime = BeyondPlugin.Instance?.Runtime;
        if (session is null || runtime is null) return false;
        var survivors = EligibleSurvivors(session).Select(s => s.Item1).ToArray();
        // Eligible members must have arrived and be eligible. If any survivors exist, members are
        // further limited to survivors.
        var eligible = session.Members.Values.Where(m => m.Arrived && m.Eligible &&
            (survivors.Length == 0 || survivors.Contains(m.Character))).ToArray();
        if (eligible.Length == 0) return false;
        // The cap is 5 for rank 0 and 8 otherwise, lowered to the smallest member tier. For
        // example, rank 2 with member tiers 6 and 9 gives 6. Any invalid member tier fails the
        // whole reward with tier 0.
        tier = session.Plan!.Request.Rank == 0 ? 5 : 8;
        foreach (var member in eligible)
        {
            var memberTier = runtime.CharacterBossTier(member.Peer, member.Character);
            if (!ServerBossProgression.ValidTier(memberTier))
            {
                tier = 0;
                return false;
            }
            tier = Math.Min(tier, memberTier);
        }
        return true;
    }

    private void StepEndlessShrines(Session session)
    {
        var endless = session.Endless;
        var shrines = session.Shrines;
        if (!session.Paid || !session.EverEntered || session.Closing || session.Resetting ||
            session.Journal is null || endless?.Window is null || endless.Stream is null ||
            endless.Failed || shrines.Failed) return;
        // Unavailability is logged once, and the flag is cleared again once buffs are ready.
        if (!RiftShrineBuffs.Ready)
        {
            if (!shrines.UnavailableLogged)
            {
                shrines.UnavailableLogged = true;
                _log.LogWarning("Optional Rift shrine preparation unavailable: " +
                    RiftShrineBuffs.UnavailableReason);
            }
            return;
        }
        shrines.UnavailableLogged = false;
        try
        {
            if (Survivors(session).Count == 0) return;
            // Rooms are visited by ascending id, skipping rooms before the minimum spine ordinal
            // and rooms already frozen.
            foreach (var room in endless.Window.Rooms.OrderBy(r => r.Id))
            {
                if (EndlessRiftStreamPlanner.TravelSpineOrdinal(room.Id) < endless.MinimumSpine ||
                    shrines.Rooms.ContainsKey(room.Id)) continue;
                // The room map holds at most 64 entries. Exceeding that throws, and the catch
                // fails the shrines for the session.
                if (shrines.Rooms.Count >= 64)
                    throw new InvalidOperationException("Shrine room evidence exceeds the retained support bound.");
                var probability = EmpoweredTabletCombat.Chance(session.Plan!,
                    EmpoweredTabletStat.ShrineOccurrence, shrines.Chance);
                var shrine = new ShrineRoom
                {
                    Room = room,
                    Rolled = RiftShrineRules.Roll(endless.Seed, room.Id, probability),
                    Kind = RiftShrineRules.Kind(endless.Seed, room.Id),
                    Id = Guid.NewGuid().ToString("N")
                };
                shrines.Rooms.Add(room.Id, shrine);
                session.Journal.Append("shrine-room-frozen", new
                {
                    schema = "rift-shrines-1", run = session.Run, slot = session.Slot,
                    room = room.Id, descriptor = room.ContentHash, stream = endless.Seed,
                    chance = probability, rolled = shrine.Rolled, shrineKind = (int)shrine.Kind,
                    id = shrine.Id
                });
                return;
            }
            // Reached only when no new room needed freezing. Each call then offers or skips at
            // most one shrine.
            foreach (var shrine in shrines.Rooms.Values.OrderBy(r => r.Room.Id))
            {
                var id = shrine.Room.Id;
                if (!shrine.Rolled || shrine.Consumed || shrine.Skipped || shrine.Offer is not null ||
                    !endless.Stream.RoomReady(id) || endless.Stream.RoomRetiring(id)) continue;
                // After 32 failed probes the room is marked skipped and journaled, so it is never
                // offered.
                if (shrine.Probe >= 32)
                {
                    shrine.Skipped = true;
                    session.Journal.Append("shrine-no-safe-anchor", new { run = session.Run, room = id,
                        descriptor = shrine.Room.ContentHash, id = shrine.Id, probes = shrine.Probe });
                    _log.LogInfo("Optional Rift shrine omitted: no clear near-centre supported anchor; run=" +
                        session.Run + " room=" + id + ".");
                    break;
                }
                var scene = endless.Stream.RoomScene(id);
                // Probe is incremented even when no point is found, so the next call tries the
                // next probe.
                if (!scene.TryShrinePoint(0, endless.Seed, id, shrine.Probe++, out var position)) return;
                // Points within 3 units of a bloodmist offer or within 4 units of a ready trader
                // are rejected. The probe has still advanced, so the next call tries another
                // point.
                if (session.BloodmistOffers.Values.Any(offer =>
                        (offer.position - position).sqrMagnitude < 9f) ||
                    endless.Traders.Values.Any(trader => trader.Ready &&
                        (trader.Point - position).sqrMagnitude < 16f))
                    return;
                var offer = new RiftShrineOfferState
                {
                    id = shrine.Id, room = id, descriptor = shrine.Room.ContentHash,
                    kind = (int)shrine.Kind, position = position,
                    yaw = scene.RoomRotation(0).eulerAngles.y
                };
                session.Journal.Append("shrine-offered", new
                {
                    run = session.Run, slot = session.Slot,
                    id = offer.id, room = id, descriptor = offer.descriptor, shrineKind = offer.kind,
                    position = position, yaw = offer.yaw
                });
                // The host collider is also indexed by offer id so it can be removed on
                // consumption.
                shrine.HostCollider = scene.CreateHostShrineCollider(0, offer.id, position, offer.yaw);
                shrines.Colliders.Add(offer.id, shrine.HostCollider);
                shrine.Offer = offer;
                shrines.Revision = checked(shrines.Revision + 1);
                endless.NextState = 0;
                break;
            }
        }
        catch (Exception ex) { FailShrines(session, ex); }
    }

    private void ActivateShrine(Session s, Member member, RiftWalkPacket packet, Vector3 position, bool alive)
    {
        var e = s.Endless;
        var shrines = s.Shrines;
        // Besides the session and member state, the packet must carry the current stream
        // generation, window hash and boss epoch, and the member must share them. The text must be
        // a GUID in 32-digit "N" form.
        if (s.Closing || s.Resetting || !s.Paid || !s.EverEntered || s.Plan is null || s.Journal is null ||
            e?.Stream is null || e.Window is null || e.Failed || shrines.Failed || !alive || !member.Ready ||
            !member.Eligible || member.Phase != "inside" || packet.blocked || !RiftShrineBuffs.Ready ||
            packet.streamGeneration != e.Generation || packet.streamHash != e.Window.ContentHash ||
            member.EndlessGeneration != e.Generation || packet.streamBossEpoch != GetEndlessBossSelectionEpoch(s) ||
            member.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s) ||
            !Guid.TryParseExact(packet.text, "N", out _)) return;
        var shrine = shrines.Rooms.Values.FirstOrDefault(r => r.Id == packet.text);
        if (shrine?.Offer is null) return;
        // Activating a consumed shrine only resends shrine state to that member.
        if (shrine.Consumed)
        {
            SendShrineState(s, member);
            return;
        }
        var offer = shrine.Offer;
        // The activation point must lie within 4 units of the offer, inside the run's shrine area,
        // and inside the room's scene. The room descriptor must also be unchanged since the offer.
        if (!e.Stream.RoomReady(offer.room) || e.Stream.RoomRetiring(offer.room) ||
            !ShrineContains(s.Run, position) ||
            (position - offer.position).sqrMagnitude > 16f ||
            shrine.Room.ContentHash != offer.descriptor ||
            !e.Stream.RoomScene(offer.room).ContainsPosition(position)) return;
        try
        {
            var recipients = LivingShrineRecipients(s);
            // The activating member must be one of the living recipients.
            if (!recipients.Contains(member.Character)) return;
            // The journal entry is written through the consume callback. A failed consume or a
            // null receipt ends activation.
            if (!shrine.Consumption.TryConsume(offer.id, shrine.Kind, recipients, ZNet.instance.GetTimeSeconds(),
                receipt => s.Journal.Append("shrine-consumed", new
                {
                    schema = "rift-shrines-1", run = s.Run, slot = s.Slot,
                    planHash = s.Plan.ContentHash, id = receipt.Id, room = offer.room,
                    descriptor = offer.descriptor, shrineKind = (int)receipt.Kind,
                    actor = member.Character, actorPeer = member.Peer,
                    recipients = receipt.Recipients, expires = receipt.Expires
                }), out var receipt) || receipt is null) return;
            // Only ranked runs confirm the shrine to the prophecy bridge.
            if (s.Plan.Request.Rank > 0)
                ProphecyXpBridge.ConfirmShrine(receipt.Id, s.Run,
                    RiftTierProfile.NativeRewardTier(s.Plan.Request), member.Character);
            var buff = new RiftShrineBuffState { id = receipt.Id, kind = (int)receipt.Kind,
                expires = receipt.Expires, recipients = receipt.Recipients.ToArray() };
            RemoveShrineCollider(s, shrine);
            // Buffs are keyed by kind, so a new buff of the same kind replaces the old one.
            shrines.Buffs[buff.kind] = buff;
            RiftShrineBuffs.Sync(s.Run, shrines.Buffs.Values.ToArray());
            shrines.Revision = checked(shrines.Revision + 1);
            e.NextState = 0;
            // Every member currently inside receives the new state, not only the activator.
            foreach (var live in s.Members.Values.Where(m => m.Phase == "inside")) SendShrineState(s, live);
        }
        catch (Exception ex) { FailShrines(s, ex); }
    }

    /// <summary>
    /// Recipients are ready, eligible members inside whose peer resolves to their own character,
    /// alive and within the shrine area. The result is distinct character ids sorted ascending.
    /// </summary>
    private long[] LivingShrineRecipients(Session s) =>
        s.Members.Values.Where(member => member.Ready && member.Eligible && member.Phase == "inside" &&
                PlayerFor(member.Peer, out var conn, out var point, out var alive) &&
                conn == member.Character && alive && ShrineContains(s.Run, point))
            .Select(member => member.Character).Distinct().OrderBy(character => character).ToArray();

    private void TickShrinesHost(Session s)
    {
        if (s.Closing || s.Resetting || !s.Paid || s.Endless is null) return;
        // With no buffs, an empty set is still synced.
        if (s.Shrines.Buffs.Count == 0)
        {
            RiftShrineBuffs.Sync(s.Run, Array.Empty<RiftShrineBuffState>());
            return;
        }
        var now = ZNet.instance.GetTimeSeconds();
        var expired = false;
        // Iterates over a copy so entries can be removed. A buff expires once now reaches its
        // expiry time.
        foreach (var entry in s.Shrines.Buffs.ToArray())
        {
            var buff = entry.Value;
            if (now < buff.expires) continue;
            s.Shrines.Buffs.Remove(entry.Key);
            expired = true;
        }
        if (expired)
        {
            s.Shrines.Revision = checked(s.Shrines.Revision + 1);
            if (s.Endless is not null) s.Endless.NextState = 0;
        }
        RiftShrineBuffs.Sync(s.Run, s.Shrines.Buffs.Values.ToArray());
    }

    private RiftShrineState? ShrineSnapshot(Session s)
    {
        // Returns null when the session is unpaid or has no stream.
        if (!s.Paid || s.Endless?.Stream is null) return null;
        var stream = s.Endless.Stream;
        // While closing or resetting, empty offers and buffs are published with the current
        // revision. Failed shrines hide offers but keep buffs.
        var mayPublish = !s.Closing && !s.Resetting;
        var offers = !mayPublish || s.Shrines.Failed ? Array.Empty<RiftShrineOfferState>() :
            s.Shrines.Rooms.Values.Where(room => !room.Consumed && room.Offer is not null &&
                    stream.RoomReady(room.Room.Id) && !stream.RoomRetiring(room.Room.Id))
                .OrderBy(room => room.Room.Id).Select(room => CopyShrineOffer(room.Offer!)).ToArray();
        var buffs = !mayPublish ? Array.Empty<RiftShrineBuffState>() :
            s.Shrines.Buffs.Values.OrderBy(buff => buff.kind)
                .Select(buff => new RiftShrineBuffState { id = buff.id, kind = buff.kind,
                    expires = buff.expires, recipients = buff.recipients.ToArray() }).ToArray();
        return new RiftShrineState { revision = s.Shrines.Revision, offers = offers, buffs = buffs };
    }

    private static RiftShrineOfferState CopyShrineOffer(RiftShrineOfferState offer) => new()
    {
        id = offer.id, descriptor = offer.descriptor, room = offer.room, kind = offer.kind,
        position = offer.position, yaw = offer.yaw
    };

    /// <summary>
    /// Shrine state goes out as an endless window packet of kind "shrinestate".
    /// </summary>
    private void SendShrineState(Session s, Member member) =>
        Send(member.Peer, EndlessWindowPacket(s, member, "shrinestate"));
}
