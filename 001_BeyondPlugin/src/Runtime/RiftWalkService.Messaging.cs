/*
 * Receives, validates, sends and routes rift-walk packets over a routed RPC channel, and drives
 * host-side preparation of quest combat encounters. Each incoming package passes source checks, a
 * per-sender byte budget and a long field-by-field validation before it is queued in an inbox;
 * Dispatch later hands queued packets to the client or host handler by kind. Outgoing requests go
 * through Request, which sends at once under local authority or waits for a durable save, and Send
 * serializes them under the same size limits the receiver enforces. Quest preparation runs at most
 * once per frame, creating the session's encounter object lazily and resetting the session on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Entry point for raw RPC packages; anything that fails a check is dropped silently, and only
    /// thrown exceptions are logged.
    /// </summary>
    private void Receive(long sender, ZPackage package)
    {
        // The cheapest rejections come before any parsing: a disposed service, no network, a
        // package over 32768 bytes, or an inbox that refuses this sender.
        if (_disposed || ZNet.instance == null || package.Size() > 32768 || !_inbox.CanAccept(sender)) return;
        bool server = ZNet.instance.IsServer();
        ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
        bool fromServer = serverPeer != null && serverPeer.m_uid == sender;
        bool fromClient = sender == ZNet.GetUID() || ZNet.instance.GetPeer(sender) != null;
        // A client accepts packages only from its server peer, and a server accepts them only from
        // itself or a connected peer. For example, on a client a package from another client's uid
        // fails fromServer and is dropped.
        if (!server && !fromServer || server && !fromClient) return;
        // The sender's budget is charged with the package byte size before the JSON is read, so
        // floods cost no deserialization.
        if (!_receiveBudget.Allow(sender, Now, package.Size())) return;
        try
        {
            string json = package.ReadString();
            // This cap matches the 32000-character limit that Send enforces before writing.
            if (json.Length > 32000) return;
            // A null result from the reader is caught by the first test of the validation
            // expression below.
            RiftWalkPacket packet = ProtocolJson.Read<RiftWalkPacket>(json);
            // The packet must have version 2, this world, a slot from 0 to 3 and a kind valid for
            // this side. GUID fields must be empty or 32 hex digits in "N" form, and hashes must
            // be empty or 64 characters. Cross-field rules apply: a quest preview of 1–3 forbids
            // paid or endless. A non-empty pointEvent needs kind point or pointdone and a
            // streamBoss whose last digit is 9, so 19 passes and 20 fails. Stream ranges must be
            // ordered: first ≤ last and walk generation ≤ generation. Mirror, quest and bloodmist
            // fields must be empty unless their kind allows them.
            bool invalid = packet == null || packet.version != 2 || packet.world != World ||
                packet.slot is < 0 or >= 4 || (server ? !RiftPacketKinds.Client(packet.kind) : !RiftPacketKinds.Server(packet.kind)) ||
                packet.questPreview is < 0 or > 3 || packet.questPreview > 0 && (packet.paid || packet.endless) ||
                packet.run == null || packet.token == null || packet.hash == null || packet.text == null ||
                packet.text.Length > 512 || packet.run.Length > 0 && !Guid.TryParseExact(packet.run, "N", out _) ||
                packet.token.Length > 0 && !Guid.TryParseExact(packet.token, "N", out _) ||
                packet.hash.Length > 0 && packet.hash.Length != 64 ||
                packet.participant is < 0 or >= MaximumTabletChestItems || packet.dismissedBefore < 0 ||
                packet.rewardGeneration == null || packet.rewardSequence < 0 ||
                packet.rewardGeneration.Length > 0 && !Guid.TryParseExact(packet.rewardGeneration, "N", out _) ||
                packet.rewardGeneration.Length > 0 && packet.rewardSequence <= 0 ||
                packet.rewardRecoveryCheckpoint && (
                    packet.kind is not "point" and not "tiergrant" ||
                    packet.rewardGeneration.Length == 0 || packet.rewardSequence <= 0 || server && sender != ZNet.GetUID()) ||
                !RiftPointGrantRules.ValidRewardRule(packet.rewardRule, packet.rewardTier) ||
                packet.characterEpoch == null || packet.characterEpoch.Length > 0 && !Guid.TryParseExact(packet.characterEpoch, "N", out _) ||
                packet.tierEvent == null || packet.tierEvent.Length > 0 && !Guid.TryParseExact(packet.tierEvent, "N", out _) ||
                packet.pointEvent == null || packet.pointEvent.Length > 0 && (
                    !Guid.TryParseExact(packet.pointEvent, "N", out _) ||
                    packet.kind is not "point" and not "pointdone" ||
                    packet.streamBoss is < 9 or > 2305843009213693950 || (packet.streamBoss % 10) != 9) ||
                float.IsNaN(packet.remaining) || float.IsInfinity(packet.remaining) ||
                packet.remaining is < 0 or > 610 || packet.chapter < 0 ||
                packet.streamGeneration < 0 || packet.streamWalkGeneration < 0 ||
                packet.streamWalkGeneration > packet.streamGeneration || packet.streamFirst < 0 ||
                packet.streamLast < packet.streamFirst || packet.streamLast > 2305843009213693950 ||
                packet.streamFront < 0 || packet.streamBack < 0 || packet.streamBack > 2305843009213693950 ||
                packet.streamDrop < -1 || packet.streamBoss < -1 || packet.streamDropGeneration < 0 ||
                packet.streamHash == null ||
                packet.streamHash.Length > 0 && packet.streamHash.Length != 64 ||
                packet.streamParty == null || packet.streamParty.Length > MaximumTabletChestItems ||
                packet.streamBossEpoch < 0 || packet.streamChoices == null || packet.streamChoices.Length > 8 ||
                packet.streamTraders == null || packet.streamTraders.Length > 8 || !ValidTabletHazards(packet) ||
                packet.tabletSequence < 0 || packet.tabletPhase == null || packet.tabletPhase.Length > 24 ||
                packet.tablet != null && (!EmpoweredRiftSnapshot.TryRestore(packet.tablet, out _, out _) ||
                    packet.tabletSequence <= 0) ||
                packet.gateProofVersion is < 0 or > 1 || packet.gateChallenge < 0 ||
                packet.gateSequence < 0 || packet.gateProofVersion > 0 &&
                    packet.kind is not "gatecheck" and not "gateproof" ||
                packet.nodes == null || packet.nodes.Length > 120 ||
                !ValidPacketOrigin(packet) ||
                !QuestJourneyState.Valid(packet.questJourney) ||
                !QuestRetainedState.Valid(packet.questRetained) ||
                packet.kind != "queststate" && packet.questRetained.Length != 0 ||
                packet.questAttempt == null || packet.questAttempt.Length > 0 &&
                    !Guid.TryParseExact(packet.questAttempt, "N", out _) ||
                packet.questMirrorNonce == null ||
                packet.questMirrorNonce.Length > 0 &&
                    (!Guid.TryParseExact(packet.questMirrorNonce, "N", out _) ||
                     packet.kind is not "mirrorrequest" and not "mirrorweapon" ||
                     !ValidMirrorPacketContext(packet)) ||
                packet.questMirrorDamage == null ||
                packet.kind == "mirrorweapon" && !QuestMirrorCombatRules.ValidDamage(packet.questMirrorDamage) ||
                packet.kind != "mirrorweapon" && packet.questMirrorDamage.Length != 0 ||
                packet.questMirrorBuild == null ||
                packet.kind == "mirrorweapon" && !QuestMirrorCombatRules.ValidBuild(packet.questMirrorBuild) ||
                packet.kind != "mirrorweapon" && packet.questMirrorBuild.Length != 0 ||
                packet.questVictoryXp is < 0 or > 100000 ||
                (packet.questVictoryXp != 0 && (packet.kind != "questvictory" || packet.questPreview != (int)QuestPreview.Balrog)) ||
                packet.lootProof && !RiftBossUniquePolicy.PositionValid(packet.slot, packet.lootPosition.x,
                    packet.lootPosition.y, packet.lootPosition.z) || packet.bloodmistAdmission == null ||
                packet.bloodmistAtlas == null ||
                packet.bloodmistDeath && (!BloodmistDigest(packet.bloodmistAdmission) ||
                    !BloodmistDigest(packet.bloodmistAtlas)) ||
                !packet.bloodmistDeath && (packet.bloodmistAdmission.Length != 0 ||
                    packet.bloodmistAtlas.Length != 0);
            if (invalid) return;
            // An optional roster is allowed only on "optsupport" packets, and it must restore
            // without error or the whole packet is dropped.
            RiftOptionalRoster optionalRoster = null;
            string optionalError = null;
            if (packet.optionalSupport != null && (packet.kind != "optsupport" ||
                !RiftOptionalRoster.TryRestore(packet.optionalSupport, out optionalRoster, out optionalError)))
                return;
            // Node ids are checked here because the expression above only bounds the array to 120
            // entries. Each id must be non-null and at most 48 characters.
            foreach (string id in packet.nodes)
                if (id == null || id.Length > 48) return;
            // Every encoded party entry must decode through the stream planner, or the packet is
            // dropped.
            foreach (long encoded in packet.streamParty)
                if (!EndlessRiftStreamPlanner.TryDecode(encoded, out _, out _)) return;
            // The set rejects duplicate checkpoints. Each choice needs a checkpoint ending in 9,
            // an epoch from 1 up to streamBossEpoch, and a room that decodes back to the same
            // checkpoint with room index 0 or 1. For example, checkpoint 29 with epoch 3 fails
            // when streamBossEpoch is 2.
            HashSet<long> choiceBosses = new();
            foreach (RiftBossChoiceState choice in packet.streamChoices)
            {
                invalid = choice == null || choice.checkpoint < 9 || (choice.checkpoint % 10) != 9 ||
                    choice.epoch <= 0 || choice.epoch > packet.streamBossEpoch ||
                    !choiceBosses.Add(choice.checkpoint) ||
                    !EndlessRiftStreamPlanner.TryDecode(choice.room, out long roomCheckpoint, out int choiceRoom) ||
                    roomCheckpoint != choice.checkpoint || choiceRoom is not 0 and not 1;
                if (invalid) return;
            }
            // Trader entries follow the same uniqueness and decode rules as boss choices. In
            // addition, each trader position must be a valid anchor inside the packet's slot.
            HashSet<long> traderBosses = new();
            foreach (RiftStreamTraderState trader in packet.streamTraders)
            {
                invalid = trader == null || trader.boss < 9 || trader.boss > 2305843009213693950 ||
                    (trader.boss % 10) != 9 || !traderBosses.Add(trader.boss) ||
                    !EndlessRiftStreamPlanner.TryDecode(trader.room, out long roomBoss, out int traderRoom) ||
                    roomBoss != trader.boss || traderRoom is not 0 and not 1 ||
                    !RiftWalkSpace.ValidAnchor(packet.slot, trader.position.x, trader.position.y,
                        trader.position.z, 0f);
                if (invalid) return;
            }
            // A streamDrop of -1 means no drop; any value of 0 or more must decode.
            if (packet.streamDrop >= 0 &&
                !EndlessRiftStreamPlanner.TryDecode(packet.streamDrop, out _, out _)) return;
            // Nested states are optional and are validated only when present, each against the
            // packet's slot.
            if (packet.riftState != null && !ValidState(packet.riftState, packet.endless, packet.slot)) return;
            if (packet.bloodmist != null && !ValidBloodmistState(packet.bloodmist, packet.slot)) return;
            if (packet.shrines != null && !ValidShrineState(packet.shrines, packet.slot)) return;
            // A server accepts a guard map only from itself. On a client the map must still pass
            // the structural checks.
            if (packet.questGuards != null)
                invalid = !ValidQuestGuardMap(packet) || server && sender != ZNet.GetUID();
            if (invalid) return;
            // Accepted packets are only queued here; Dispatch handles them later in inbox order.
            _inbox.TryEnqueue(sender, packet);
        }
        catch (Exception error)
        {
            // Rejection logging is throttled to once per 10 seconds of unscaled time and records
            // only the exception type name.
            if (Time.unscaledTime < _nextRejectedLog) return;
            _nextRejectedLog = Time.unscaledTime + 10f;
            _log.LogWarning("Rejected malformed Astral Rift packet: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Mirror packets are valid in a Balrog quest preview, or outside any quest preview in an
    /// endless run. The endless case needs a boss checkpoint ending in 9, a positive boss epoch, a
    /// 64-hex stream hash, and a streamDrop that decodes to that same checkpoint with room 0 or 1.
    /// </summary>
    private static bool ValidMirrorPacketContext(RiftWalkPacket packet) =>
        packet.questPreview == (int)QuestPreview.Balrog || packet.questPreview == 0 &&
        packet.endless && packet.streamBoss >= 9 && (packet.streamBoss % 10) == 9 &&
        packet.streamBoss <= 2305843009213693950 && packet.streamBossEpoch > 0 &&
        BloodmistDigest(packet.streamHash) &&
        EndlessRiftStreamPlanner.TryDecode(packet.streamDrop, out long drop, out int room) &&
        drop == packet.streamBoss && room is 0 or 1;

    /// <summary>
    /// Requires exactly 64 hex digits in either case. Callers check for null first, because a null
    /// value would throw here.
    /// </summary>
    private static bool BloodmistDigest(string value) =>
        value.Length == 64 && value.All(character => character is >= '0' and <= '9' or
            >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// Send changes the packet it is given: it stamps the world and limits text to 512 wire
    /// characters. A packet for the local peer skips serialization and size checks and queues the
    /// same object. A packet over either limit throws instead of being sent truncated.
    /// </summary>
    private void Send(long peer, RiftWalkPacket packet)
    {
        packet.world = World;
        packet.text = L.BoundWire(L.Wire(packet.text), 512);
        if (peer == ZNet.GetUID()) { _inbox.TryEnqueue(peer, packet); return; }
        string json = ProtocolJson.Write(packet);
        if (json.Length > 32000)
            throw new InvalidOperationException("Rift plan exceeds the bounded protocol budget.");
        ZPackage package = new();
        package.Write(json);
        if (package.Size() > 32768) throw new InvalidOperationException("Rift protocol byte limit exceeded.");
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, Channel, package);
    }

    /// <summary>
    /// Under local authority, the dismissal epoch comes from the character save and the packet is
    /// sent at once. Otherwise player, profile and world are captured, and the deferred send is
    /// dropped if any of them changed before the durable callback runs.
    /// </summary>
    private void Request(RiftWalkPacket packet)
    {
        Player owner = Player.m_localPlayer;
        if (ServerCharacterOperations.LocalAuthority(owner))
        {
            // Death packets keep whatever dismissedBefore the caller set.
            if (packet.kind != "death" && owner != null) packet.dismissedBefore =
                CharacterSave.Get(owner).dismissedBefore;
            SendRequest(packet);
            return;
        }
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        long world = World;
        ServerCharacterOperations.AfterDurable(() => {
            if (owner != Player.m_localPlayer || profile != Game.instance?.GetPlayerProfile() ||
                world != World) return;
            RequestNow(packet);
        });
    }

    /// <summary>
    /// The deferred path reads the epoch from the loaded account. If no account is loaded, the
    /// packet's existing value is left as it is.
    /// </summary>
    private void RequestNow(RiftWalkPacket packet)
    {
        if (packet.kind != "death")
        {
            Player player = Player.m_localPlayer;
            if (player != null && CharacterSave.TryGetLoadedAccount(player, out CharacterAccount account))
                packet.dismissedBefore = account.dismissedBefore;
        }
        SendRequest(packet);
    }

    private void SendRequest(RiftWalkPacket packet)
    {
        // On a server the host is itself. On a client the host is the server peer's uid, or 0 when
        // disconnected, in which case nothing is sent.
        long host = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
        if (host != 0)
            Send(host, packet);
    }

    /// <summary>
    /// Server-kind packets reach the client handler only when they come from the server, which on a
    /// host means from itself. Every other kind is handled only on a server.
    /// </summary>
    private void Dispatch(long sender, RiftWalkPacket packet)
    {
        if (RiftPacketKinds.Server(packet.kind))
        {
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            bool fromServer = ZNet.instance.IsServer() ?
                sender == ZNet.GetUID() : serverPeer != null && serverPeer.m_uid == sender;
            if (!fromServer) return;
            // Packets tied to a character are dropped when their dismissal epoch differs from the
            // local player's. With no local player the packet passes.
            if (packet.character != 0)
            {
                Player player = Player.m_localPlayer;
                bool epochMatches = player == null || (ServerCharacterOperations.LocalAuthority(player) ?
                    packet.dismissedBefore == CharacterSave.Get(player).dismissedBefore :
                    CharacterSave.TryGetLoadedAccount(player, out CharacterAccount account) &&
                    packet.dismissedBefore == account.dismissedBefore);
                if (!epochMatches) return;
            }
            ClientPacket(packet);
        }
        else if (ZNet.instance.IsServer()) HostPacket(sender, packet);
    }

    /// <summary>
    /// An endless paid "endstate" origin must be an anchor inside the slot. Every other packet
    /// needs only a valid portal anchor.
    /// </summary>
    private static bool ValidPacketOrigin(RiftWalkPacket packet) =>
        packet.kind == "endstate" && packet.endless && packet.paid
            ? RiftWalkSpace.ValidAnchor(
                packet.slot, packet.origin.x, packet.origin.y, packet.origin.z, packet.yaw)
            : new PortalAnchor(packet.origin.x, packet.origin.y, packet.origin.z, packet.yaw).Valid;

    /// <summary>
    /// Guard maps belong only to the Rescue preview on "questscene" or "queststate" packets.
    /// Remaining must be 0–36, and there may be no more guards than remaining.
    /// </summary>
    private static bool ValidQuestGuardMap(RiftWalkPacket packet)
    {
        QuestGuardMapState state = packet.questGuards;
        if (state == null || packet.questPreview != (int)QuestPreview.Rescue ||
            packet.kind is not "questscene" and not "queststate" ||
            state.encounter == null || !BloodmistDigest(state.encounter) ||
            state.sequence <= 0 || state.remaining is < 0 or > 36 ||
            state.guards == null || state.guards.Length > state.remaining)
            return false;
        // A bitmask of actor indices rejects repeats. For example, actor 3 sets bit 8, and a
        // second guard with actor 3 finds that bit set and fails.
        ulong seen = 0;
        foreach (QuestGuardMapPoint point in state.guards)
            if (point == null || !QuestRescuePlan.IsEnemyIndex(point.actor) ||
                (seen & (1UL << point.actor)) != 0 ||
                !RiftWalkSpace.ValidAnchor(packet.slot, point.position.x, point.position.y,
                    point.position.z, 0f))
                return false;
            else seen |= 1UL << point.actor;
        return true;
    }

    /// <summary>
    /// Limits are larger for endless runs: up to 200 living versus 100, and room indices below 64
    /// versus 22. Every actor, player and ready trader position must be an anchor inside the slot.
    /// </summary>
    private static bool ValidState(RiftPlayState state, bool endless, int slot)
    {
        if (state.required is < 0 or > 2000 || state.remaining is < 0 || state.remaining > state.required ||
            state.living is < 0 || state.living > (endless ? 200 : 100) || state.bounty is < 0 or > 1000000 ||
            state.actors == null || state.actors.Length > 100 ||
            state.objective == null || state.objective.Length > 160 ||
            state.density == null || state.density.Length > 120)
            return false;
        foreach (RiftActorState actor in state.actors)
            if (actor == null || actor.slot is < 0 or > 1999 || actor.room is < 0 ||
                actor.room >= (endless ? 64 : 22) || actor.name == null || actor.name.Length > 100 ||
                !RiftWalkSpace.ValidAnchor(slot, actor.position.x, actor.position.y,
                    actor.position.z, 0f))
                return false;
        if (state.players == null || state.players.Length > MaximumTabletChestItems) return false;
        foreach (RiftPlayerState player in state.players)
            if (player == null || player.character == 0 ||
                !RiftWalkSpace.ValidAnchor(slot, player.position.x, player.position.y,
                    player.position.z, 0f))
                return false;
        if (state.traderReady && !RiftWalkSpace.ValidAnchor(slot, state.traderPosition.x,
            state.traderPosition.y, state.traderPosition.z, 0f)) return false;
        return true;
    }

    /// <summary>
    /// The checks run in order: preparation allowed, encounter support available, encounter
    /// prepared. The admission proof is then verified per preview. Ambush needs no proof, and an
    /// unknown preview counts as not prepared.
    /// </summary>
    private bool PrepareQuestCombat(Session s)
    {
        if (!QuestPreparationAllowed(s))
            return false;
        if (!PovAdapter.DifficultyEnabled || !RiftXpBridge.Ready)
        {
            // A missing difficulty system or XP bridge resets the session rather than leaving it
            // waiting.
            BeginReset(s, "Quest encounter support is unavailable. Enable PathOfValheiman's difficulty system and check the log.");
            return false;
        }
        if (!QuestCombatPrepared(s))
            return false;
        bool prepared;
        try
        {
            prepared = s.QuestPreview switch
            {
                (int)QuestPreview.Ambush => true,
                (int)QuestPreview.Rescue => s.Rescue.VerifyPreparedAdmission(),
                (int)QuestPreview.Balrog => s.Balrog.VerifyPreparedAdmission(),
                _ => false
            };
            if (!prepared)
                BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
        }
        catch (Exception error)
        {
            // Any exception resets the session with the generic message and logs the run id for
            // tracing.
            _log.LogError("Quest admission proof stopped before publication; run=" +
                s.Run + "; " + error);
            BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
            return false;
        }
        return prepared;
    }

    /// <summary>
    /// A missing encounter object reads as not prepared, so this is safe to call before Advance
    /// creates it.
    /// </summary>
    private static bool QuestCombatPrepared(Session s) =>
        s.QuestPreview switch
        {
            (int)QuestPreview.Ambush => s.Ambush?.PreparationReady == true,
            (int)QuestPreview.Rescue => s.Rescue?.PreparationReady == true,
            (int)QuestPreview.Balrog => s.Balrog?.PreparationReady == true,
            _ => false
        };

    /// <summary>
    /// Preparation is allowed only for a valid, unpaid, non-endless, unpublished session that is
    /// not in recovery. The opener must be a ready member whose live character matches and is
    /// level, standing at an entry location. The opener must also be within 12 units of the opening
    /// position, so 12.5 fails.
    /// </summary>
    private bool QuestPreparationAllowed(Session s)
    {
        if (!QuestPreviewPlan.ValidQuest(s.QuestPreview) || s.Paid || s.Endless != null ||
            s.QuestRecoveryOnly || s.Closing || s.Resetting || s.Published || !s.Tracked ||
            s.Scene == null || !HostReady(s) || s.Plan?.Request.QuestPreview != s.QuestPreview ||
            !s.Members.TryGetValue(s.Opener, out Member member) || !member.Ready || member.UiBlocked ||
            member.QuestRecovery
            || !PlayerFor(s.Opener, out long character, out Vector3 position, out bool level) ||
            character != member.Character || !level ||
            !EntryLocation(s.Opener, position) ||
            Vector3.Distance(position, s.OpeningPosition) > 12f)
            return false;
        // The hub origin counts if the member recorded it or the runtime still reports a hub
        // launch for the opener.
        bool fromHub = member.FromHub ||
            BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(s.Opener, out Vector3 _) == true;
        return AllowedEntrance(fromHub, s.Gate) && GatePlacementReady(s);
    }

    /// <summary>
    /// The frame stamp limits advancement to one step per frame, however often this is called.
    /// Finished or disallowed sessions are skipped.
    /// </summary>
    private void StepQuestCombatPreparation(Session s)
    {
        if (s.QuestPreparationFrame == Time.frameCount || QuestCombatPrepared(s) ||
            !QuestPreparationAllowed(s)) return;
        s.QuestPreparationFrame = Time.frameCount;
        AdvanceQuestCombatPreparation(s);
    }

    private bool AdvanceQuestCombatPreparation(Session s)
    {
        if (!PovAdapter.DifficultyEnabled || !RiftXpBridge.Ready)
        {
            BeginReset(s, "Quest encounter support is unavailable. Enable PathOfValheiman's difficulty system and check the log.");
            return false;
        }
        bool ready;
        try
        {
            // The encounter object is created on first use with two power snapshots at the session
            // difficulty; the two snapshots differ only in their first scaling argument.
            if (s.QuestPreview == (int)QuestPreview.Ambush && s.Ambush == null ||
                s.QuestPreview == (int)QuestPreview.Rescue && s.Rescue == null ||
                s.QuestPreview == (int)QuestPreview.Balrog && s.Balrog == null)
            {
                CreaturePower power = _settings.SnapshotRiftScaling(10, 1, s.Difficulty);
                CreaturePower challengerPower = _settings.SnapshotRiftScaling(1, 1, s.Difficulty);
                switch (s.QuestPreview)
                {
                    case (int)QuestPreview.Ambush:
                        s.Ambush = new(s.Run, s.Slot, s.Plan!.ContentHash, s.Scene!,
                            power, challengerPower,
                            message => _log.LogInfo(message));
                        break;
                    case (int)QuestPreview.Rescue:
                        s.Rescue = new(s.Run, s.Slot, s.Plan!.ContentHash, s.Scene!, power, challengerPower,
                            message => _log.LogInfo(message));
                        break;
                    case (int)QuestPreview.Balrog:
                        // Balrog also gets callbacks to list current fighters and to request a
                        // mirror weapon for a character with a nonce.
                        s.Balrog = new(s.Run, s.Slot, s.Plan!.ContentHash, s.Scene!, power, challengerPower,
                            () => QuestFighters(s), message => _log.LogInfo(message),
                            (character, nonce) => RequestQuestMirrorWeapon(s, character, nonce));
                        break;
                }
            }
            // Prepare is called on every step and returns false while work remains, so this method
            // runs across several frames.
            switch (s.QuestPreview)
            {
                case (int)QuestPreview.Ambush:
                    ready = s.Ambush.Prepare();
                    break;
                case (int)QuestPreview.Rescue:
                    ready = s.Rescue.Prepare();
                    break;
                case (int)QuestPreview.Balrog:
                    ready = s.Balrog.Prepare();
                    break;
                default:
                    return false;
            }
        }
        catch (Exception error)
        {
            _log.LogError("Quest encounter preparation stopped before admission; run=" + s.Run +
                "; " + error);
            BeginReset(s, L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
            return false;
        }
        // A reported failure resets the session, using Rescue's own failure text when Rescue
        // failed. Otherwise the encounter's progress status is shown.
        if (!ready)
        {
            if (s.Ambush?.Failed == true || s.Rescue?.Failed == true || s.Balrog?.Failed == true)
            {
                BeginReset(s, s.Rescue?.Failed == true ? s.Rescue.Failure :
                    L.Wire("The quest could not be prepared. Please try a new expedition. Details are in the log."));
                return false;
            }
            // The default arm can only be Balrog, because a non-quest preview already returned
            // false above.
            _status = s.QuestPreview switch
            {
                (int)QuestPreview.Ambush => s.Ambush.PreparationStatus,
                (int)QuestPreview.Rescue => s.Rescue.PreparationStatus,
                _ => s.Balrog.PreparationStatus
            };
        }
        return ready;
    }

    /// <summary>
    /// A fighter must be inside and eligible, not recovering, and on the same live, level
    /// character. The fighter must also be neither downed nor eliminated in this run and stand
    /// within the host scene.
    /// </summary>
    private bool QuestFighter(Session s, Member m, out Vector3 position)
    {
        position = default;
        return m.Phase == "inside" && m.Eligible && !m.QuestRecovery && PlayerFor(m.Peer, out long character, out position, out bool level) && character == m.Character &&
            level && !RevivalService.IsDowned(s.Run, character) &&
            !RevivalService.IsEliminated(s.Run, character) && HostContains(s, position);
    }

    private IReadOnlyList<(long Character, Vector3 Position)> QuestFighters(Session s)
    {
        List<(long, Vector3)> fighters = new();
        // An empty list is returned outside a Balrog quest or while the session is closing,
        // resetting, recovery-only or its host is not ready.
        if (s.QuestPreview != (int)QuestPreview.Balrog || s.Closing || s.Resetting || s.QuestRecoveryOnly ||
            !HostReady(s)) return fighters;
        foreach (Member member in s.Members.Values)
            if (QuestFighter(s, member, out Vector3 position))
                fighters.Add((member.Character, position));
        return fighters;
    }

    internal bool CanFightQuestImage(ZDO image, Player player)
    {
        // Checkpoint-tagged images use the separate uber-image rules.
        if (QuestBalrogDirector.RiftCheckpointTagged(image))
            return CanFightUberImage(image, player);
        // Only mirror images at stage 2 can be fought, and only by a living player.
        if (!QuestBalrogControl.IsMirror(image) || player == null || player.IsDead() ||
            player.GetHealth() <= 0f ||
            image.GetInt("mellarel.beyond.quest.balrog.stage") != 2)
            return false;
        // On the server, the session found through the image's slot decides whether this player is
        // an allowed target.
        if (ZNet.instance?.IsServer() == true)
            return _sessions.TryGetValue(image.GetInt("mellarel.beyond.rift.slot", -1), out Session session) &&
                session.Balrog?.AllowsMirrorTarget(image, player) == true;
        // On a client, only the local player inside a Balrog journey of the same run, slot and
        // character, standing within the local scene, may fight.
        if (player != Player.m_localPlayer || _phase != "inside" || !HasMarker || !Inside ||
            _questRecoveryVisit || CurrentQuestPreview != (int)QuestPreview.Balrog ||
            _admissionPlan == null || _questJourney.quest != (int)QuestPreview.Balrog ||
            _questJourney.run != _run || _questClientCharacter != player.GetPlayerID() ||
            image.GetString("mellarel.beyond.rift.run", "") != _run ||
            image.GetInt("mellarel.beyond.rift.slot", -1) != _slot ||
            _localScene?.ContainsPosition(player.transform.position) != true)
            return false;
        // The Balrog plan hash is recomputed only when the admission layout hash changes, then
        // cached for later calls.
        if (_imageAdmissionLayout != _admissionPlan.ContentHash)
        {
            _imageAdmissionLayout = _admissionPlan.ContentHash;
            _imageAdmissionHash = new QuestBalrogPlan(_imageAdmissionLayout).ContentHash;
        }
        // The image must carry the plan hash derived from the client's admission layout.
        return image.GetString("mellarel.beyond.quest.balrog", "") == _imageAdmissionHash;
    }
}
