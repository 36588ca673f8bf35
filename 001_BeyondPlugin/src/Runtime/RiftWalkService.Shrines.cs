/*
 * Keeps Rift shrine, supply-chest, summon-credit and tablet-hazard state in step between the
 * host's sessions and the local client. On the host, each session keeps shrine rooms keyed by
 * room, and collider objects keyed by offer id; a revision counter is raised on each change. On
 * clients, shrine packets are checked against the current endless stream before their offers and
 * buffs are adopted. Ticks then show the offers and sync the buffs. Supply chests are frozen into
 * the journal first and later placed one probe at a time. Tablet hazards are drawn and damage the
 * local player on a fixed six-second cycle.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using ZNetPack=global::ZPackage;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime;

sealed partial class RiftWalkService : IDisposable {
    /// <summary>
    /// The collider is torn down before the entry goes, so no object outlives its room. The
    /// revision rises only when an entry was really removed, and checked arithmetic throws rather
    /// than wrapping on overflow.
    /// </summary>
    private void ForgetShrineRoom(Session s, long room) {
        if (s.Shrines.Rooms.TryGetValue(room, out var shrine))
            RemoveShrineCollider(s, shrine);
        if (s.Shrines.Rooms.Remove(room))
            s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
    }

    /// <summary>
    /// Removes every collider, empties rooms and buffs, and releases the run's buffs. The revision
    /// rises even when nothing was held. The Failed flag is left as it was.
    /// </summary>
    private void CloseShrines(Session s) {
        foreach (var room in s.Shrines.Rooms.Values)
            RemoveShrineCollider(s, room);
        s.Shrines.Rooms.Clear();
        s.Shrines.Buffs.Clear();
        RiftShrineBuffs.Release(s.Run);
        s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
    }

    /// <summary>
    /// Unlike CloseShrines, the Rooms and Buffs entries stay in place; only the colliders go.
    /// Setting Failed makes ForceShrine refuse further work for this session. The revision is
    /// raised so the change is visible, and a live endless state has NextState reset to zero.
    /// </summary>
    private void FailShrines(Session s, Exception error) {
        foreach (var room in s.Shrines.Rooms.Values)
            RemoveShrineCollider(s, room);
        s.Shrines.Failed = true;
        s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
        if (s.Endless != null)
            s.Endless.NextState = 0d;
        _log.LogError("Optional Rift shrine work stopped; exact external evidence retained without reroll/replay. Run=" + s.Run + ": " + error);
    }

    /// <summary>
    /// The object is deactivated first because Unity's Object.Destroy only takes effect at the end
    /// of the frame. The reference is nulled so a repeat call skips the object.
    /// </summary>
    private static void RemoveShrineCollider(Session s, ShrineRoom room) {
        s.Shrines.Colliders.Remove(room.Id);
        if (room.HostCollider != null) {
            room.HostCollider.SetActive(false);
            UnityEngine.Object.Destroy(room.HostCollider);
        }
        room.HostCollider = null;
    }

    /// <summary>
    /// Bounds a received state to a non-negative revision, at most 64 offers and at most 10 buffs.
    /// Each offer needs a 32-hex "N" Guid id, a unique room, a valid kind, a descriptor passing
    /// BloodmistDigest, a decodable room and a valid anchor for the slot. Each buff needs a unique
    /// kind and a finite expiry of at least 0. It also needs 1 to MaximumTabletChestItems
    /// recipients, each non-zero and all distinct.
    /// </summary>
    private static bool ValidShrineState(RiftShrineState state, int slot) {
        if (state.revision < 0L || state.offers == null || state.offers.Length > 64 ||
            state.buffs == null || state.buffs.Length > 10)
            return false;
        // One id set serves offers and buffs alike, so a buff may not reuse an offer's id.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var rooms = new HashSet<long>();
        foreach (var offer in state.offers) {
            if (offer == null || !Guid.TryParseExact(offer.id, "N", out _) || !identities.Add(offer.id)
                || !rooms.Add(offer.room) || !RiftShrineRules.ValidKind(offer.kind) || offer.descriptor == null
                || !BloodmistDigest(offer.descriptor)
                || !EndlessRiftStreamPlanner.TryDecode(offer.room, out var start, out var level)
                || !RiftWalkSpace.ValidAnchor(slot, offer.position.x, offer.position.y, offer.position.z, offer.yaw))
                return false;
        }
        var kinds = new HashSet<int>();
        foreach (var buff in state.buffs) {
            if (buff == null || !Guid.TryParseExact(buff.id, "N", out _) || !identities.Add(buff.id)
                || !RiftShrineRules.ValidKind(buff.kind) || !kinds.Add(buff.kind)
                || !double.IsFinite(buff.expires) || buff.expires < 0d || buff.recipients == null
                || buff.recipients.Length == 0 || buff.recipients.Length > MaximumTabletChestItems
                || buff.recipients.Any(character => character == 0L)
                || buff.recipients.Distinct().Count() != buff.recipients.Length) return false;
        }
        return true;
    }

    /// <summary>
    /// The return value only says whether the packet was of kind "shrinestate", whether or not it
    /// was adopted. State is adopted only for the same endless visit, generation, window hash and
    /// boss epoch, and a revision no lower than the last one. An equal revision is taken again.
    /// </summary>
    private bool ShrineClientPacket(RiftWalkPacket packet) {
        if (packet.shrines != null && SameEndlessVisit(packet) && HasMarker && _paidLocal
            && _admissionPlan != null && packet.streamGeneration == _endlessGeneration
            && packet.streamHash == _endlessWindow?.ContentHash
            && packet.streamBossEpoch == _endlessBossEpoch
            && ValidShrineState(packet.shrines, packet.slot)
            && packet.shrines.revision >= _shrineClientRevision) {
            var state = packet.shrines;
            var clock = ZNet.instance.GetTimeSeconds();
            // Any buff expiring more than 125 s past the local clock rejects the whole state. With
            // the clock at 1000, expiries up to 1125 pass.
            if (state.buffs.Any(buff => buff.expires > clock + 120d + 5d))
                return packet.kind == "shrinestate";
            // Each descriptor must equal the hash this client computes from its own seed for that
            // room, so host and client agree on the room's content.
            foreach (var offer in state.offers)
                if (EndlessRiftStreamPlanner.GetRoom(_endlessSeed, offer.room).ContentHash != offer.descriptor)
                    return packet.kind == "shrinestate";
            // Moving to another run first releases the previous run's buffs and presentation.
            if (_shrineClientRun.Length > 0 && _shrineClientRun != _run) ReleaseShrinesClient();
            _shrineClientRun = _run;
            _shrineClientRevision = state.revision;
            _shrineClientOffers = state.offers;
            _shrineClientBuffs = state.buffs;
        }
        return packet.kind == "shrinestate";
    }

    /// <summary>
    /// When the player may not use shrines, the presentation is ticked as hidden. Non-host peers
    /// also sync an empty buff list for the adopted run, clearing its buffs. Otherwise only offers
    /// in ready, non-retiring rooms are shown. The presentation is built lazily, the first time
    /// there is something to show.
    /// </summary>
    private void ShrinesClientTick(Player player) {
        if (_shrineClientRun != _run || _phase != "inside" || !HasMarker || !_paidLocal || !LocalReady
            || player.IsDead() || player.IsTeleporting() || !ShrineContains(_run, player.transform.position)) {
            _shrinePresentation?.Tick(player.transform.position, false);
            // The 32-character test matches the run-id length that ShrineContains and
            // ShrineRecipient require.
            if (ZNet.instance?.IsServer() != true && _shrineClientRun.Length == 32)
                RiftShrineBuffs.Sync(_shrineClientRun, []);
            return;
        }
        _shrineVisibleOffers.Clear();
        foreach (var offer in _shrineClientOffers)
            if (_endlessLocal?.RoomReady(offer.room) == true && _endlessLocal.RoomRetiring(offer.room) == false)
                _shrineVisibleOffers.Add(offer);
        if (_shrinePresentation == null && _shrineVisibleOffers.Count > 0)
            _shrinePresentation = new(_log) {
                InteractOffer = UseShrineOffer,
                ResolveHostCollider = ResolveHostShrineCollider
            };
        _shrinePresentation?.SyncOffers(_shrineVisibleOffers);
        _shrinePresentation?.Tick(player.transform.position, true);
        if (ZNet.instance?.IsServer() != true)
            RiftShrineBuffs.Sync(_run, _shrineClientBuffs);
    }

    /// <summary>
    /// Called by the presentation when an offer is used. Nothing is sent while a menu or the tree
    /// window is open or the buff system is not ready. The offer must be in the visible list and
    /// within 4 m; the squared distance is compared with 16. The host decides the outcome of the
    /// "shrineuse" request.
    /// </summary>
    private void UseShrineOffer(string identity) {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || _phase != "inside" || !HasMarker || !_paidLocal
            || !LocalReady || MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen || !RiftShrineBuffs.Ready) return;
        var offer = _shrineVisibleOffers.FirstOrDefault(candidate => candidate.id == identity);
        if (offer == null || (player.transform.position - offer.position).sqrMagnitude > 4f * 4f) return;
        var request = Local("shrineuse"); request.text = identity; Request(request);
    }

    /// <summary>
    /// Only the host gives an answer, and only for its own slot's session on the current run. A
    /// destroyed collider compares equal to null under Unity's equality, so it yields null too.
    /// </summary>
    private GameObject ResolveHostShrineCollider(string identity) {
        if (ZNet.instance?.IsServer() != true || !_sessions.TryGetValue(_slot, out var s) || s.Run != _run
            || _shrineClientRun != _run || !s.Shrines.Colliders.TryGetValue(identity, out var collider)
            || collider == null) return null;
        return collider;
    }

    /// <summary>
    /// Brings client shrine state back to its starting values. With the revision at -1, the next
    /// valid packet at any revision is accepted.
    /// </summary>
    private void ReleaseShrinesClient() {
        if (ZNet.instance?.IsServer() != true && _shrineClientRun.Length == 32)
            RiftShrineBuffs.Release(_shrineClientRun);
        _shrinePresentation?.Dispose();
        _shrinePresentation = null;
        _shrineClientRun = "";
        _shrineClientRevision = -1L;
        _shrineClientOffers = [];
        _shrineClientBuffs = [];
        _shrineVisibleOffers.Clear();
    }

    /// <summary>
    /// The position must be finite and the run id 32 characters long. On the host, the first open,
    /// paid, entered and ready session with that run and a stream decides the result. If there is
    /// none, the local view is checked as for a client.
    /// </summary>
    internal bool ShrineContains(string run, Vector3 position) {
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z) || run.Length != 32)
            return false;
        if (ZNet.instance?.IsServer() == true) {
            foreach (var s in _sessions.Values)
                if (s.Run == run && s.Paid && s.EverEntered && !s.Closing && !s.Resetting && HostReady(s)
                    && s.Endless?.Stream is { } stream)
                    return stream.HasSafeActorSupport(position, NoShrineExcludedRooms);
        }
        if (run == _run && _paidLocal && _phase == "inside" && HasMarker && LocalReady)
            return _endlessLocal?.HasSafeActorSupport(position, NoShrineExcludedRooms) == true;
        return false;
    }

    /// <summary>
    /// On the host, the first paid session for the run that is not closing or resetting decides.
    /// The character must belong to a ready, eligible member who is inside. The peer's live player
    /// id must match, and its position must lie within shrine support. Elsewhere, the local player
    /// is checked directly, and any other character only through the living entries of PlayState.
    /// </summary>
    internal bool ShrineRecipient(string run, long character) {
        if (character == 0L || run.Length != 32) return false;
        if (ZNet.instance?.IsServer() == true)
            foreach (var s in _sessions.Values)
                if (s.Run == run && s.Paid && !s.Closing && !s.Resetting)
                    return s.Members.Values.Any(member =>
                        member.Character == character && member.Ready && member.Eligible && member.Phase == "inside"
                        && PlayerFor(member.Peer, out var id, out var position, out var inside) && id == character && inside
                        && ShrineContains(run, position));
        if (run != _run || !_paidLocal || _phase != "inside" || !HasMarker || !LocalReady) return false;
        var player = Player.m_localPlayer;
        if (player != null && player.GetPlayerID() == character)
            return !player.IsDead() && !player.IsTeleporting() && ShrineContains(run, player.transform.position);
        return PlayState is { } state && state.players.Any(member => member.character == character && member.alive
            && ShrineContains(run, member.position));
    }

    /// <summary>
    /// Host-only developer command that marks the room nearest the player as rolled with the chosen
    /// kind. It uses the first session in which the local host is a ready, eligible member inside
    /// the shrine area. The player must be fully inside a ready, non-retiring room scene.
    /// </summary>
    internal string ForceShrine(RiftShrineKind kind) {
        var player = Player.m_localPlayer;
        if (ZNet.instance?.IsServer() != true || player == null || player.IsDead() || player.IsTeleporting()
            || _world != ZNetScene.instance || !RiftShrineRules.ValidKind((int)kind))
            return "Use beyond_rift_shrine <type> with devcommands as the local host inside a paid Rift.";
        foreach (var s in _sessions.Values) {
            if (!s.Members.TryGetValue(ZNet.GetUID(), out var member) || member.Character != player.GetPlayerID()
                || !member.Ready || !member.Eligible || member.Phase != "inside" || !ShrineContains(s.Run, player.transform.position))
                continue;
            if (s.Endless?.Stream == null || s.Journal == null || s.Plan == null || s.Shrines.Failed)
                return "Shrine evidence is unavailable or stopped; enter an active paid Rift.";
            if (!RiftShrineBuffs.Ready) return RiftShrineBuffs.UnavailableReason;
            var room = s.Endless.Stream.RoomAtOrNearest(player.transform.position);
            if (!s.Endless.Stream.RoomReady(room) || s.Endless.Stream.RoomRetiring(room)
                || s.Endless.Stream.RoomScene(room)?.ContainsPosition(player.transform.position) != true)
                return "Move fully inside a supported Rift room first.";
            // An entry that is still unrolled, unconsumed and not skipped is reused, keeping its
            // id; otherwise a fresh Guid id is made.
            s.Shrines.Rooms.TryGetValue(room, out var existing);
            if (existing != null && (existing.Rolled || existing.Consumed || existing.Skipped))
                return "This room already rolled, placed, consumed or safely omitted its shrine. Use another room.";
            try {
                var shrine = existing ?? new ShrineRoom {
                    Room = EndlessRiftStreamPlanner.GetRoom(s.Endless.Seed, room), Id = Guid.NewGuid().ToString("N")
                };
                // The journal entry is written before Rolled and Kind are set. If Append throws,
                // the room is not recorded as rolled, and FailShrines stops shrine work for the
                // session.
                s.Journal.Append("shrine-developer-offer", new {
                    run = s.Run, slot = s.Slot, room, descriptor = shrine.Room.ContentHash, id = shrine.Id,
                    kind = (int)kind, peer = member.Peer, character = member.Character, developer = true });
                shrine.Rolled = true;
                shrine.Kind = kind;
                s.Shrines.Rooms[room] = shrine;
                return "Shrine queued near this room's centre; placement keeps routes and combat space clear. It activates once for the living party.";
            } catch (Exception e) {
                FailShrines(s, e);
                return "Shrine work stopped with its evidence retained; no shrine or reward was replayed.";
            }
        }
        return "Enter your active paid Rift as the local host before using beyond_rift_shrine.";
    }

    /// <summary>
    /// Both outputs are reset first, so a false result leaves run "" and slot -1.
    /// </summary>
    internal bool TrySummonVisit(Player player, out string run, out int slot) {
        run = ""; slot = -1;
        if (_disposed || player == null || player != Player.m_localPlayer || player.IsDead()
            || player.IsTeleporting() || CurrentQuestPreview > 0 || _phase != "inside"
            || !MapScoped || !BeyondSummonVisit.ValidRun(_run)) return false;
        run = _run;
        slot = _slot;
        return true;
    }

    /// <summary>
    /// Clients accept credit only for a registered owner instance, a matching local visit, and both
    /// owner and victim inside the local map. The host instead searches non-preview sessions for
    /// the run that hold the victim position. There the owner must be an eligible, arrived member
    /// inside, whose live position is also held by the session.
    /// </summary>
    internal bool ValidSummonCredit(string run, Player owner, Vector3 victimPosition) {
        if (ZNet.instance?.IsServer() != true)
            return owner != null && Player.GetPlayer(owner.GetPlayerID()) == owner
                && TrySummonVisit(Player.m_localPlayer, out var localRun, out _)
                && localRun == run && LocalContains(owner.transform.position) && LocalContains(victimPosition);
        foreach (var session in _sessions.Values) {
            if (session.QuestPreview > 0 || session.Run != run || session.Closing || session.Resetting
                || !HostContains(session, victimPosition)) continue;
            foreach (var member in session.Members.Values) {
                if (member.Character != owner.GetPlayerID() || !member.Eligible || !member.Arrived || member.Phase != "inside") continue;
                if (PlayerFor(member.Peer, out var id, out var position, out var inside) && id == member.Character
                    && inside && HostContains(session, position)) return true;
            }
        }
        return false;
    }

    internal bool SummonPosition(Vector3 position) =>
        TrySummonVisit(Player.m_localPlayer, out _, out _) && LocalContains(position);

    /// <summary>
    /// Freezes the survivor count once: ids are de-duplicated and sorted, and their number becomes
    /// Players for every newly frozen room. Terminal rooms already frozen are skipped. Reaching 64
    /// entries throws.
    /// </summary>
    private void FreezeEndlessSupplies(Session s) {
        var e = s.Endless;
        if (!s.Paid || !s.EverEntered || s.Journal == null || e.Window == null) return;
        var players = EligibleSurvivors(s).Select(p => p.Item1).Distinct().OrderBy(id => id).ToArray();
        if (players.Length == 0) return;
        foreach (var room in e.Window.Rooms) {
            if (!RiftSupplyRules.IsTerminal(room) || e.Supplies.ContainsKey(room.Id)) continue;
            if (e.Supplies.Count >= 64)
                throw new InvalidOperationException("Rift supply room metadata exceeds its live window bound.");
            // The first 8 run characters are read as a hex uint32 and XORed into the endless seed.
            // For a run starting "0000000a", the seed is the endless seed XOR 10. The same seed
            // serves every room of the run; Roll is also given the room id.
            var seed = e.Seed ^ Convert.ToUInt32(s.Run[..8], 16);
            var supply = new SupplyRoom { Room = room, Seed = seed, Players = players.Length, Tier = s.Plan.Request.Rank };
            supply.Items = RiftSupplyRules.Roll(seed, room.Id, supply.Tier, supply.Players, "rift-terminal-supplies-2").ToArray();
            // The journal is written before the supply is added, so the map holds only supplies
            // already journaled.
            s.Journal.Append("supply-frozen", new {
                run = s.Run, room = room.Id, descriptor = room.ContentHash, profile = "rift-terminal-supplies-2",
                seed, tier = supply.Tier, players, items = supply.Items });
            e.Supplies.Add(room.Id, supply);
        }
    }

    /// <summary>
    /// Works through rooms in key order. Rooms whose candidates are used up are reported and
    /// skipped. Any other result ends the call: a rejected point, a publication, a refusal to
    /// begin, or an exception. So at most one point is probed per call.
    /// </summary>
    private void StepEndlessSupplies(Session s) {
        var e = s.Endless;
        if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting || e.Failed || e.Stream == null) return;
        foreach (var kvp in e.Supplies.OrderBy(pair => pair.Key)) {
            var supply = kvp.Value;
            if (supply.Placement.Published || supply.Placement.PublicationStarted || supply.Placement.Failed
                || supply.Placement.Exhausted || !e.Stream.HasRoom(kvp.Key)
                || !e.Stream.RoomReady(kvp.Key)) continue;
            // Stage records how far the attempt got, so a failure report shows where it stopped.
            var stage = "placement";
            var prefab = supply.Room.Layout.Prefab;
            try {
                var scene = e.Stream.RoomScene(kvp.Key);
                var candidateCount = scene.SupplyCandidateCount(0);
                if (!supply.Placement.TryNextCandidate(candidateCount, Now, out var candidateIndex)) {
                    ReportSupplyFailure(s, kvp.Key, supply, prefab, stage);
                    continue;
                }
                // Rejected points count their reason. New reasons stop being added once 32 are
                // held, and counts for known reasons keep rising. Returning here lets the next
                // call try the next candidate.
                if (!scene.TrySupplyPoint(0, candidateIndex, out var position, out var rotation, out var reason)) {
                    if (supply.Rejections.TryGetValue(reason, out var count))
                        supply.Rejections[reason] = count + 1;
                    else if (supply.Rejections.Count < 32)
                        supply.Rejections.Add(reason, 1);
                    return;
                }
                if (!supply.Placement.BeginPublication())
                    return;
                stage = "publication-intent";
                // The intent is journaled before the native chest is published, and
                // "supply-published" only after CompletePublication. The journal therefore records
                // an attempt even if publishing throws.
                s.Journal.Append("supply-publication-intent", new {
                    run = s.Run, room = kvp.Key, descriptor = supply.Room.ContentHash, position,
                    players = supply.Players, tier = supply.Tier, items = supply.Items });
                stage = "native-publication";
                supply.Chest = RiftSupplyChest.Publish(s.Run, s.Slot, supply.Seed,
                    supply.Room, supply.Tier, supply.Players, supply.Items, position, rotation);
                supply.Placement.CompletePublication();
                stage = "published-journal";
                s.Journal.Append("supply-published", new {
                    run = s.Run, room = kvp.Key, user = supply.Chest.UserID, id = supply.Chest.ID,
                    players = supply.Players, tier = supply.Tier });
                _log.LogInfo($"Rift supply chest created: run={s.Run} room={kvp.Key} tier={supply.Tier} frozen living players={supply.Players} native units={supply.Items.Length} prefab={prefab} position={position}.");
                return;
            } catch (Exception e2) {
                // Failed placements meet the skip test at the top of the loop, so they are not
                // tried again.
                supply.Placement.Fail();
                ReportSupplyFailure(s, kvp.Key, supply, prefab, stage, e2);
                return;
            }
        }
    }

    /// <summary>
    /// Logs only when TryReportFailure returns true. Rejection reasons are sorted by key so the
    /// output is stable.
    /// </summary>
    private void ReportSupplyFailure(Session s, long room, SupplyRoom supply, string prefab, string stage, Exception error = null) {
        if (!supply.Placement.TryReportFailure())
            return;
        var rejections = string.Join(",", supply.Rejections.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value));
        _log.LogError($"Rift supply chest unavailable; expedition continues. run={s.Run} seed={s.Endless.Seed} room={room} prefab={prefab} stage={stage} probes={supply.Placement.ProbeCount} completedPasses={supply.Placement.CompletedPasses} publicationStarted={supply.Placement.PublicationStarted} nativePublished={supply.Placement.Published} rejections=[{rejections}]; frozen stock and existing native evidence retained; no automatic refill.{(error != null ? " " + error : "")}");
    }

    /// <summary>
    /// Gives the admission plan's Empowered snapshot only while inside and map scoped. The plan's
    /// hash must equal the current hash, and the marker must name the same run and slot.
    /// </summary>
    internal bool TryTabletRecovery(out EmpoweredRiftSnapshot snapshot) {
        snapshot = null;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || _phase != "inside" || !MapScoped
            || _admissionPlan?.Request.Empowered == null || _admissionPlan.ContentHash != _hash) return false;
        var marker = ReadMarker();
        if (marker == null || marker.Run != _run || marker.Slot != _slot) return false;
        snapshot = _admissionPlan.Request.Empowered;
        return true;
    }

    /// <summary>
    /// Accepts at most six hazards with unique ids from 0 to 5, all in one decodable room.
    /// cycleStart must be finite and within [0, 1e12], and positions finite within ±1e6 on each
    /// axis. An empty array is valid.
    /// </summary>
    private static bool ValidTabletHazards(RiftWalkPacket packet) {
        if (packet.tabletHazards == null || packet.tabletHazards.Length > 6) return false;
        var ids = new HashSet<int>();
        long room = -1L;
        foreach (var state in packet.tabletHazards) {
            if (state == null || state.id < 0 || state.id >= 6 || !ids.Add(state.id) || state.room < 0L || !EndlessRiftStreamPlanner.TryDecode(state.room, out _, out _)
                || !double.IsFinite(state.cycleStart) || state.cycleStart < 0d || state.cycleStart > 1e12d
                || !float.IsFinite(state.position.x) || !float.IsFinite(state.position.y) || !float.IsFinite(state.position.z)
                || Math.Abs(state.position.x) > 1000000f || Math.Abs(state.position.y) > 1000000f || Math.Abs(state.position.z) > 1000000f) return false;
            if (room >= 0L && room != state.room) return false;
            room = state.room;
        }
        return true;
    }

    /// <summary>
    /// Host hazards are stepped first. Local views are cleared unless recovery succeeds and the
    /// snapshot gives a non-zero turret total.
    /// </summary>
    internal void TickTabletHazards() {
        if (ZNet.instance == null) { DisposeTabletHazards(); return; }
        if (ZNet.instance.IsServer()) TickHostTabletHazards();
        if (!TryTabletRecovery(out var snapshot) || _endlessLocal == null || EmpoweredTabletRules.Aggregate(snapshot, EmpoweredTabletStat.Turrets) == 0) { ClearTabletHazardViews(); return; }
        var player = Player.m_localPlayer;
        var currentRoom = _endlessLocal.RoomAtOrNearest(player.transform.position);
        var now = ZNet.instance.GetTimeSeconds();
        foreach (var view in _tabletHazardViews.Values) {
            // A view shows only in the player's current room, while that room is ready and not
            // retiring, and while its data arrived under 4 s ago.
            var active = view.Data.room == currentRoom && _endlessLocal.RoomReady(currentRoom) && !_endlessLocal.RoomRetiring(currentRoom) && Now - view.Received < 4d;
            view.Root.SetActive(active);
            if (!active) continue;
            // Cycles are 6 s long and fire during phase [2, 2.6). With cycleStart 100 and now
            // 114.3, age is 14.3, cycle 2 and phase 2.3, so the hazard is firing. A negative age
            // never fires, even though Floor makes its cycle negative.
            var age = now - view.Data.cycleStart;
            var cycle = (long)Math.Floor(age / 6d);
            var phase = age - cycle * 6L;
            var firing = age >= 0 && phase >= 2d && phase < 2.6d;
            view.Ring.startColor = view.Ring.endColor = firing ? new Color(1f, .15f, .05f) : new Color(.9f, .45f, .15f, .65f);
            view.Ring.widthMultiplier = firing ? 0.18f : 0.07f;
            // HitCycle limits each view to one hit per cycle, and no hit lands before WarnUntil.
            if (!firing || now < view.WarnUntil || view.HitCycle == cycle) continue;
            // The hit area is a cylinder 2 m in radius (squared distance 4) and 2.2 m up or down
            // from the hazard.
            if (Math.Abs(player.transform.position.y - view.Data.position.y) > 2.2f) continue;
            var horizontal = new Vector2(player.transform.position.x - view.Data.position.x, player.transform.position.z - view.Data.position.z);
            if (horizontal.sqrMagnitude > 4f) continue;
            view.HitCycle = cycle;
            var damage = new HitData {
                m_point = player.GetCenterPoint(), m_dir = Vector3.up, m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = true, m_blockable = false, m_pushForce = 0f
            };
            // Fire damage is 12% of max health, at least 1. A player with 200 max health takes 24.
            damage.m_damage.m_fire = Math.Max(1f, player.GetMaxHealth() * 0.12f);
            player.Damage(damage);
        }
    }

}
