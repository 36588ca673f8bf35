/*
 * Tracks optional shrines for endless Rift runs, from the host's rolls through to the buffs
 * players receive and the client's copy of that state. On the host, StepEndlessShrines first
 * freezes a roll for each room as it appears, then places at most one offer per call.
 * ActivateShrine turns a validated offer into a timed buff, and TickShrinesHost expires those
 * buffs. All host work shares Session.Shrines, meaning its Rooms, Colliders, Buffs, Revision and
 * Failed flag, and every change to it raises Revision. Clients accept a snapshot only if its
 * revision is not older than the last one, then present the visible offers and send activation
 * requests back to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable {
    /// <summary>
    /// The crowd is the arrived, eligible members, narrowed to the survivors when any exist; with
    /// no survivors, every arrived eligible member counts. The tier starts at a cap of 5 for rank 0
    /// and 8 otherwise, then drops to the lowest member tier. For example, rank 2 with member tiers
    /// 6 and 9 gives min(8, 6, 9) = 6. One invalid member tier fails the whole call with tier 0.
    /// </summary>
    internal bool TryRewardBossTier(string run, out int tier) {
        tier = 0;
        if (ZNet.instance?.IsServer() != true || _disposed) return false;
        Session? session = _sessions.Values.FirstOrDefault(s => s.Run == run && s.Paid && s.Plan != null && !s.Resetting);
        TrialRuntime? runtime = BeyondPlugin.Instance?.Runtime;
        if (session == null || runtime == null) return false;
        long[] survivors = EligibleSurvivors(session).Select(s => s.Item1).ToArray();
        Member[] crowd = session.Members.Values.Where(m => m.Arrived && m.Eligible
            && (survivors.Length == 0 || survivors.Contains(m.Character))).ToArray();
        if (crowd.Length == 0) return false;
        tier = session.Plan!.Request.Rank == 0 ? 5 : 8;
        foreach (Member member in crowd) {
            int memberTier = runtime.CharacterBossTier(member.Peer, member.Character);
            if (!ServerBossProgression.ValidTier(memberTier)) { tier = 0; return false; }
            tier = Math.Min(tier, memberTier);
        }
        return true;
    }

    /// <summary>
    /// Does at most one unit of work per call and then returns: freeze one new room, skip one room,
    /// or place one offer. Rooms are visited in ascending id order, so the order of work does not
    /// depend on dictionary order.
    /// </summary>
    private void StepEndlessShrines(Session s) {
        EndlessSession? e = s.Endless;
        ShrineSession shrines = s.Shrines;
        if (!s.Paid || !s.EverEntered || s.Closing || s.Resetting || s.Journal == null
            || e?.Window == null || e.Stream == null || e.Failed || shrines.Failed) return;
        // The warning is logged once per unavailable stretch; the flag is cleared below as soon as
        // the buffs become ready again.
        if (!RiftShrineBuffs.Ready) {
            if (!shrines.UnavailableLogged) {
                shrines.UnavailableLogged = true;
                _log.LogWarning("Optional Rift shrine preparation unavailable: " + RiftShrineBuffs.UnavailableReason);
            }
            return;
        }
        shrines.UnavailableLogged = false;
        try {
            if (Survivors(s).Count == 0) return;
            foreach (EndlessRiftStreamRoom room in e.Window.Rooms.OrderBy(room => room.Id)) {
                // Rooms before the minimum spine ordinal are ignored, and a room that is already
                // frozen is never rolled again.
                if (EndlessRiftStreamPlanner.TravelSpineOrdinal(room.Id) < e.MinimumSpine
                    || shrines.Rooms.ContainsKey(room.Id)) continue;
                // The cap of 64 matches the offer bound in ValidShrineState. Throwing here lands
                // in the catch below, which stops all shrine work for the session.
                if (shrines.Rooms.Count >= 64)
                    throw new InvalidOperationException("Shrine room evidence exceeds the retained support bound.");
                // The base chance is adjusted by the plan's shrine density stat. The adjusted
                // value, the seed and the room id are all written to the journal next to the
                // selected result.
                int rolled = EmpoweredTabletCombat.Chance(
                    s.Plan, EmpoweredTabletStat.ShrineDensity, shrines.Chance);
                ShrineRoom evidence = new() {
                    Room = room,
                    Rolled = RiftShrineRules.Roll(e.Seed, room.Id, rolled),
                    Kind = RiftShrineRules.Kind(e.Seed, room.Id),
                    Id = Guid.NewGuid().ToString("N")
                };
                shrines.Rooms.Add(room.Id, evidence);
                // The roll is journalled right after it is stored. The return after it means a
                // second new room waits until the next step.
                s.Journal.Append("shrine-room-frozen", new {
                    schema = "rift-shrines-1", run = s.Run, slot = s.Slot,
                    room = room.Id, descriptor = room.ContentHash,
                    seed = e.Seed, rolled, selected = evidence.Rolled, kind = (int)evidence.Kind,
                    identity = evidence.Id
                });
                return;
            }
            // Second pass: it looks only at rolled rooms that are not yet consumed, skipped or
            // offered, and whose stream room is loaded and not retiring.
            foreach (ShrineRoom evidence in shrines.Rooms.Values.OrderBy(room => room.Room.Id)) {
                long roomId = evidence.Room.Id;
                if (!evidence.Rolled || evidence.Consumed || evidence.Skipped
                    || evidence.Offer != null || !e.Stream.RoomReady(roomId)
                    || e.Stream.RoomRetiring(roomId)) continue;
                // Probe counts every placement attempt, including ones rejected for spacing,
                // because it is post-incremented before the spacing check runs. After 32 attempts
                // the room is skipped permanently and journalled, so it is never retried.
                if (evidence.Probe >= 32) {
                    evidence.Skipped = true;
                    s.Journal.Append("shrine-no-safe-anchor", new {
                        run = s.Run, room = roomId,
                        descriptor = evidence.Room.ContentHash,
                        identity = evidence.Id, probes = evidence.Probe
                    });
                    _log.LogInfo("Optional Rift shrine omitted: no clear near-centre supported anchor; run="
                        + s.Run + " room=" + roomId + ".");
                    return;
                }
                RiftNativeScene scene = e.Stream.RoomScene(roomId);
                // Each call passes a new probe index. A failed point returns, and the next step
                // tries the following index.
                if (!scene.TryShrinePoint(0, e.Seed,
                        roomId, evidence.Probe++, out Vector3 point)) return;
                // These are squared distances. The point must be at least 3 m from any Bloodmist
                // offer (9 = 3²) and 4 m from any ready trader (16 = 4²); otherwise the attempt is
                // spent and placement resumes next step.
                if (s.BloodmistOffers.Values.Any(offer =>
                        (offer.position - point).sqrMagnitude < 9f)
                    || e.Traders.Values.Any(trader => trader.Ready
                        && (trader.Point - point).sqrMagnitude < 16f)) return;
                RiftShrineOfferState offer = new() {
                    id = evidence.Id, room = roomId,
                    descriptor = evidence.Room.ContentHash,
                    kind = (int)evidence.Kind, position = point,
                    yaw = scene.RoomRotation(0).eulerAngles.y
                };
                s.Journal.Append("shrine-offered", new {
                    run = s.Run, slot = s.Slot, identity = offer.id,
                    room = roomId, descriptor = offer.descriptor,
                    kind = offer.kind, position = point, offer.yaw
                });
                // The collider is stored both on the room evidence and in Colliders under the
                // offer id, which equals the evidence id. RemoveShrineCollider and
                // ResolveHostShrineCollider look it up by that id.
                evidence.HostCollider = scene.CreateHostShrineCollider(
                    0, offer.id, point, offer.yaw);
                shrines.Colliders.Add(offer.id, evidence.HostCollider);
                evidence.Offer = offer;
                // Checked arithmetic makes an overflow throw, which sends the session to
                // FailShrines instead of wrapping the revision.
                shrines.Revision = checked(shrines.Revision + 1L);
                e.NextState = 0d;
                return;
            }
        } catch (Exception exception) { FailShrines(s, exception); }
    }

    /// <summary>
    /// The packet's stream generation, content hash and boss epoch must all match the live stream,
    /// and so must the member's own recorded generation and epoch. This rejects requests built
    /// against an older window. The text must be a 32-digit hex GUID, the same format as the offer
    /// ids.
    /// </summary>
    private void ActivateShrine(Session s, Member member, RiftWalkPacket packet,
        Vector3 position, bool alive) {
        if (s.Closing || s.Resetting || !s.Paid || !s.EverEntered || s.Plan == null || s.Journal == null
            || s.Endless?.Stream == null || s.Endless.Window == null || s.Endless.Failed
            || s.Shrines.Failed || !alive || !member.Ready || !member.Eligible || member.Phase != "inside"
            || packet.blocked || !RiftShrineBuffs.Ready || packet.streamGeneration != s.Endless.Generation
            || packet.streamHash != s.Endless.Window.ContentHash
            || member.EndlessGeneration != s.Endless.Generation
            || packet.streamBossEpoch != GetEndlessBossSelectionEpoch(s)
            || member.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s)
            || !Guid.TryParseExact(packet.text, "N", out _)) return;
        // Offers are looked up by identity across all frozen rooms; a room without an offer cannot
        // be activated.
        ShrineRoom? evidence = s.Shrines.Rooms.Values.FirstOrDefault(room => room.Id == packet.text);
        if (evidence?.Offer == null) return;
        // A repeated request for a consumed offer changes nothing and only resends the current
        // state to the requester.
        if (evidence.Consumed) { SendShrineState(s, member); return; }
        RiftShrineOfferState offer = evidence.Offer;
        // The request is revalidated on the host: the room must still be loaded and unchanged, and
        // the reported position must be within 4 m of the offer (16 = 4²), inside that room and on
        // shrine-supported ground.
        if (!s.Endless.Stream.RoomReady(offer.room) || s.Endless.Stream.RoomRetiring(offer.room)
            || !ShrineContains(s.Run, position) || (position - offer.position).sqrMagnitude >
                16f || evidence.Room.ContentHash != offer.descriptor
            || !s.Endless.Stream.RoomScene(offer.room).ContainsPosition(position)) return;
        try {
            // Recipients are captured at activation time, and the requester must be one of them,
            // so only living members who are inside and on supported ground share the buff.
            long[] recipients = LivingShrineRecipients(s);
            if (!recipients.Contains(member.Character)) return;
            RiftShrineGrant? receipt;
            // TryConsume is given the journal write as a callback, and the entry records the
            // recipients and expiry of the grant. A false result or a null receipt leaves the
            // offer, collider and buffs untouched.
            if (!evidence.Consumption.TryConsume(
                offer.id, evidence.Kind, recipients, ZNet.instance.GetTimeSeconds(),
                value => s.Journal.Append("shrine-consumed", new {
                    schema = "rift-shrines-1", run = s.Run, slot = s.Slot,
                    plan = s.Plan.ContentHash, value.Id, room = offer.room,
                    offer.descriptor, kind = (int)value.Kind, character = member.Character,
                    peer = member.Peer, value.Recipients, value.Expires
                }), out receipt) || receipt == null) return;
            // Ranked runs also confirm the shrine with ProphecyXpBridge, using the native reward
            // tier of the request.
            if (s.Plan.Request.Rank > 0) ProphecyXpBridge.ConfirmShrine(receipt.Id, s.Run,
                RiftTierProfile.NativeRewardTier(s.Plan.Request), member.Character);
            RiftShrineBuffState buff = new() {
                id = receipt.Id, kind = (int)receipt.Kind,
                expires = receipt.Expires, recipients = receipt.Recipients.ToArray()
            };
            RemoveShrineCollider(s, evidence);
            // Buffs are keyed by kind, so a new shrine of a kind already active replaces the
            // earlier buff. This keeps the one-buff-per-kind rule that ValidShrineState checks.
            s.Shrines.Buffs[buff.kind] = buff;
            RiftShrineBuffs.Sync(s.Run, s.Shrines.Buffs.Values.ToArray());
            s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
            s.Endless.NextState = 0d;
            // Every member who is inside gets the new state, not just the one who activated the
            // shrine.
            foreach (Member recipient in s.Members.Values)
                if (recipient.Phase == "inside") SendShrineState(s, recipient);
        } catch (Exception exception) { FailShrines(s, exception); }
    }

    /// <summary>
    /// A member counts only if their peer resolves to a living player whose id matches their
    /// character and who stands on shrine-supported ground. Distinct plus OrderBy gives a stable,
    /// duplicate-free list whatever the member order.
    /// </summary>
    private long[] LivingShrineRecipients(Session s) {
        return s.Members.Values
            .Where(member => member.Ready && member.Eligible && member.Phase == "inside"
                && PlayerFor(member.Peer, out long player, out Vector3 position, out bool living)
                && player == member.Character && living && ShrineContains(s.Run, position))
            .Select(member => member.Character)
            .Distinct()
            .OrderBy(character => character)
            .ToArray();
    }

    private void TickShrinesHost(Session s) {
        if (s.Closing || s.Resetting || !s.Paid || s.Endless == null) return;
        // An empty buff set is still synced, so the buffs for the run are cleared rather than left
        // stale.
        if (s.Shrines.Buffs.Count == 0) {
            RiftShrineBuffs.Sync(s.Run, Array.Empty<RiftShrineBuffState>());
            return;
        }
        double time = ZNet.instance.GetTimeSeconds();
        bool expired = false;
        // The loop works on a copy because it removes entries from the dictionary while iterating.
        // A buff expires once time reaches expires; equality counts.
        foreach (KeyValuePair<int, RiftShrineBuffState> item in s.Shrines.Buffs.ToArray())
            if (time >= item.Value.expires) { s.Shrines.Buffs.Remove(item.Key); expired = true; }
        if (expired) {
            s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
            if (s.Endless != null) s.Endless.NextState = 0d;
        }
        RiftShrineBuffs.Sync(s.Run, s.Shrines.Buffs.Values.ToArray());
    }

    /// <summary>
    /// Returns null when the session is unpaid or has no stream. While the session is closing or
    /// resetting, both arrays are empty. After a failure, offers are hidden but active buffs are
    /// still reported.
    /// </summary>
    private RiftShrineState? ShrineSnapshot(Session s) {
        if (!s.Paid || s.Endless?.Stream == null) return null;
        RiftNativeStreamScene stream = s.Endless.Stream;
        bool live = !s.Closing && !s.Resetting;
        RiftShrineOfferState[] offers = live && !s.Shrines.Failed
            ? s.Shrines.Rooms.Values.Where(room => !room.Consumed && room.Offer != null
                && stream.RoomReady(room.Room.Id) && !stream.RoomRetiring(room.Room.Id))
                .OrderBy(room => room.Room.Id).Select(room => CopyShrineOffer(room.Offer!)).ToArray()
            : Array.Empty<RiftShrineOfferState>();
        // New buff objects with fresh recipient arrays are built, so the snapshot shares no arrays
        // with host state.
        RiftShrineBuffState[] buffs = live ? s.Shrines.Buffs.Values.OrderBy(buff => buff.kind)
            .Select(buff => new RiftShrineBuffState {
                id = buff.id, kind = buff.kind, expires = buff.expires,
                recipients = buff.recipients.ToArray()
            }).ToArray() : Array.Empty<RiftShrineBuffState>();
        return new RiftShrineState { revision = s.Shrines.Revision, offers = offers, buffs = buffs };
    }

    private static RiftShrineOfferState CopyShrineOffer(RiftShrineOfferState offer) => new() {
        id = offer.id, descriptor = offer.descriptor, room = offer.room,
        kind = offer.kind, position = offer.position, yaw = offer.yaw
    };

    private void SendShrineState(Session s, Member member) => Send(member.Peer, EndlessWindowPacket(s, member, "shrinestate"));

    /// <summary>
    /// The collider is removed before the evidence entry goes away, since the entry is the only
    /// reference to it. The revision changes only if a room was actually removed.
    /// </summary>
    private void ForgetShrineRoom(Session s, long room) {
        if (s.Shrines.Rooms.TryGetValue(room, out ShrineRoom? evidence)) RemoveShrineCollider(s, evidence);
        if (s.Shrines.Rooms.Remove(room))
            s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
    }

    /// <summary>
    /// Drops every room and buff and releases the run's buffs. The revision is raised even when
    /// nothing was held.
    /// </summary>
    private void CloseShrines(Session s) {
        foreach (ShrineRoom evidence in s.Shrines.Rooms.Values) RemoveShrineCollider(s, evidence);
        s.Shrines.Rooms.Clear(); s.Shrines.Buffs.Clear();
        RiftShrineBuffs.Release(s.Run);
        s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
    }

    /// <summary>
    /// Frozen room evidence is kept and never re-rolled; only the colliders are removed. Setting
    /// Failed stops StepEndlessShrines and ActivateShrine, and ShrineSnapshot stops listing offers.
    /// </summary>
    private void FailShrines(Session s, Exception? error) {
        foreach (ShrineRoom evidence in s.Shrines.Rooms.Values) RemoveShrineCollider(s, evidence);
        s.Shrines.Failed = true; s.Shrines.Revision = checked(s.Shrines.Revision + 1L);
        if (s.Endless != null) s.Endless.NextState = 0d;
        _log.LogError("Optional Rift shrine work stopped; exact external evidence retained without reroll/replay. Run="
            + s.Run + ": " + error);
    }

    /// <summary>
    /// Colliders is keyed by offer id, which equals the evidence id, so removal by room.Id finds
    /// the entry. Deactivating first hides the object right away, because Unity defers Destroy to
    /// the end of the frame.
    /// </summary>
    private static void RemoveShrineCollider(Session s, ShrineRoom room) {
        s.Shrines.Colliders.Remove(room.Id);
        if (room.HostCollider != null) { room.HostCollider.SetActive(false); UnityEngine.Object.Destroy(room.HostCollider); }
        room.HostCollider = null;
    }

    /// <summary>
    /// Offer ids and buff ids share one set, so an id may appear only once across both lists. Offer
    /// rooms must be unique, and each buff kind may appear once. Expiry must be finite and
    /// non-negative, and recipients must number 1 to MaximumTabletChestItems, with no zero or
    /// repeated character.
    /// </summary>
    private static bool ValidShrineState(RiftShrineState state, int slot) {
        if (state.revision < 0L || state.offers == null || state.offers.Length > 64
            || state.buffs == null || state.buffs.Length > 10) return false;
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<long> rooms = new();
        foreach (RiftShrineOfferState offer in state.offers) {
            if (offer == null || !Guid.TryParseExact(offer.id, "N", out _) || !ids.Add(offer.id)
                || !rooms.Add(offer.room)
                || !RiftShrineRules.ValidKind(offer.kind) || offer.descriptor == null
                || !BloodmistDigest(offer.descriptor) || !EndlessRiftStreamPlanner
                    .TryDecode(offer.room, out long _, out int _)
                || !RiftWalkSpace.ValidAnchor(slot, offer.position.x, offer.position.y,
                    offer.position.z, offer.yaw)) return false;
        }
        HashSet<int> kinds = new();
        foreach (RiftShrineBuffState buff in state.buffs) {
            if (buff == null || !Guid.TryParseExact(buff.id, "N", out _) || !ids.Add(buff.id)
                || !RiftShrineRules.ValidKind(buff.kind) || !kinds.Add(buff.kind)
                || !double.IsFinite(buff.expires) || buff.expires < 0d || buff.recipients == null
                || buff.recipients.Length == 0 || buff.recipients.Length > MaximumTabletChestItems
                || buff.recipients.Any(character => character == 0L)
                || buff.recipients.Distinct().Count() != buff.recipients.Length) return false;
        }
        return true;
    }

    /// <summary>
    /// A state is adopted only when it matches the current visit, generation, stream hash and boss
    /// epoch and passes ValidShrineState. An equal revision is accepted again. The return value
    /// depends only on whether the packet kind is shrinestate, not on whether the state was
    /// adopted.
    /// </summary>
    private bool ShrineClientPacket(RiftWalkPacket packet) {
        if (packet.shrines != null && SameEndlessVisit(packet) && HasMarker && _paidLocal
            && _admissionPlan != null && packet.streamGeneration == _endlessGeneration
            && packet.streamHash == _endlessWindow?.ContentHash
            && packet.streamBossEpoch == _endlessBossEpoch
            && ValidShrineState(packet.shrines, packet.slot)
            && packet.shrines.revision >= _shrineClientRevision) {
            RiftShrineState state = packet.shrines;
            double clock = ZNet.instance.GetTimeSeconds();
            // One buff expiring more than 125 s past the local clock rejects the whole state; that
            // is 120 s plus 5 s of slack.
            if (state.buffs.Any(buff => buff.expires > clock + 120d + 5d))
                return packet.kind == "shrinestate";
            // Each offer's descriptor must equal the content hash of the room planned locally from
            // the same seed, or the whole state is rejected.
            foreach (RiftShrineOfferState offer in state.offers)
                if (EndlessRiftStreamPlanner.GetRoom(_endlessSeed, offer.room).ContentHash
                    != offer.descriptor) return packet.kind == "shrinestate";
            // Moving to another run releases the old run's client buffs and presentation before
            // the new run's state is stored.
            if (_shrineClientRun.Length > 0 && _shrineClientRun != _run) ReleaseShrinesClient();
            _shrineClientRun = _run; _shrineClientRevision = state.revision;
            _shrineClientOffers = state.offers; _shrineClientBuffs = state.buffs;
        }
        return packet.kind == "shrinestate";
    }

    /// <summary>
    /// When the local player is not eligible, the presentation is ticked as inactive. A non-host
    /// client also syncs an empty buff list for its stored run; the 32-character check matches the
    /// run id length used in ShrineContains.
    /// </summary>
    private void ShrinesClientTick(Player player) {
        if (_shrineClientRun != _run || _phase != "inside" || !HasMarker || !_paidLocal
            || !LocalReady || player.IsDead() || player.IsTeleporting()
            || !ShrineContains(_run, player.transform.position)) {
            _shrinePresentation?.Tick(player.transform.position, false);
            if (ZNet.instance?.IsServer() != true && _shrineClientRun.Length == 32)
                RiftShrineBuffs.Sync(_shrineClientRun, Array.Empty<RiftShrineBuffState>());
            return;
        }
        // Only offers whose rooms are loaded and not retiring locally are shown. The stored
        // snapshot itself is left unchanged.
        _shrineVisibleOffers.Clear();
        foreach (RiftShrineOfferState offer in _shrineClientOffers)
            if (_endlessLocal?.RoomReady(offer.room) == true && !_endlessLocal.RoomRetiring(offer.room))
                _shrineVisibleOffers.Add(offer);
        // The presentation is created lazily on the first visible offer and is kept after that.
        if (_shrinePresentation == null && _shrineVisibleOffers.Count != 0)
            _shrinePresentation = new RiftShrinePresentation(_log) {
                InteractOffer = UseShrineOffer,
                ResolveHostCollider = ResolveHostShrineCollider
            };
        _shrinePresentation?.SyncOffers(_shrineVisibleOffers);
        _shrinePresentation?.Tick(player.transform.position, true);
        // The host skips this sync because TickShrinesHost already syncs its session buffs.
        if (ZNet.instance?.IsServer() != true) RiftShrineBuffs.Sync(_run, _shrineClientBuffs);
    }

    /// <summary>
    /// These client checks, including the 4 m distance, only filter requests. ActivateShrine runs
    /// the full checks again on the host.
    /// </summary>
    private void UseShrineOffer(string identity) {
        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || _phase != "inside"
            || !HasMarker || !_paidLocal || !LocalReady || MenuInput.OtherUi
            || PassiveTree.UI.TreeWindow.IsOpen || !RiftShrineBuffs.Ready) return;
        RiftShrineOfferState? offer = _shrineVisibleOffers.FirstOrDefault(candidate => candidate.id == identity);
        if (offer == null || (player.transform.position - offer.position).sqrMagnitude > 16f) return;
        RiftWalkPacket request = Local("shrineuse");
        request.text = identity; Request(request);
    }

    /// <summary>
    /// Returns a collider only on the host, for the session in the local slot, and only when both
    /// the session and the client state belong to the current run.
    /// </summary>
    private GameObject? ResolveHostShrineCollider(string identity) {
        if (ZNet.instance?.IsServer() != true || !_sessions.TryGetValue(_slot, out Session? session)
            || session.Run != _run || _shrineClientRun != _run
            || !session.Shrines.Colliders.TryGetValue(identity, out GameObject? collider)
            || collider == null) return null;
        return collider;
    }

    /// <summary>
    /// Setting the revision to -1 makes the next snapshot, even one with revision 0, pass the
    /// revision check in ShrineClientPacket.
    /// </summary>
    private void ReleaseShrinesClient() {
        if (ZNet.instance?.IsServer() != true && _shrineClientRun.Length == 32)
            RiftShrineBuffs.Release(_shrineClientRun);
        _shrinePresentation?.Dispose(); _shrinePresentation = null; _shrineClientRun = "";
        _shrineClientRevision = -1L; _shrineClientOffers = Array.Empty<RiftShrineOfferState>();
        _shrineClientBuffs = Array.Empty<RiftShrineBuffState>(); _shrineVisibleOffers.Clear();
    }

    /// <summary>
    /// Rejects non-finite positions and any run id that is not 32 characters. On the host, the
    /// first matching live session decides the answer. If no session matches, the local check still
    /// runs, both on the host and on clients.
    /// </summary>
    internal bool ShrineContains(string run, Vector3 position) {
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)
            || run.Length != 32) return false;
        if (ZNet.instance?.IsServer() == true) {
            foreach (Session session in _sessions.Values)
                if (session.Run == run && session.Paid && session.EverEntered && !session.Closing
                    && !session.Resetting && HostReady(session) && session.Endless?.Stream != null)
                    return session.Endless.Stream.HasSafeActorSupport(
                        position, NoShrineExcludedRooms);
        }
        if (run == _run && _paidLocal && _phase == "inside" && HasMarker && LocalReady)
            return _endlessLocal?.HasSafeActorSupport(
                position, NoShrineExcludedRooms) == true;
        return false;
    }

    /// <summary>
    /// On the host, the first paid, live session with this run decides, using the same living and
    /// support checks as LivingShrineRecipients. Otherwise the local player is checked directly,
    /// and any other character is checked through the alive flag and position in PlayState.
    /// </summary>
    internal bool ShrineRecipient(string run,long character) {
        if (character == 0L || run.Length != 32) return false;
        if (ZNet.instance?.IsServer() == true) {
            foreach (Session session in _sessions.Values)
                if (session.Run == run && session.Paid && !session.Closing && !session.Resetting)
                    return session.Members.Values.Any(member => member.Character == character && member.Ready
                        && member.Eligible && member.Phase == "inside"
                        && PlayerFor(member.Peer, out long player, out Vector3 position, out bool living)
                        && player == character && living && ShrineContains(run, position));
        }
        if (run != _run || !_paidLocal || _phase != "inside" || !HasMarker || !LocalReady) return false;
        Player? local = Player.m_localPlayer;
        if (local?.GetPlayerID() == character)
            return !local.IsDead() && !local.IsTeleporting()
                && ShrineContains(run, local.transform.position);
        RiftPlayState? state = PlayState;
        return state?.players.Any(member => member.character == character && member.alive
            && ShrineContains(run, member.position)) == true;
    }
}
