/*
 * Runs the extra treasure chests that an empowered tablet adds to endless rift rooms, on both host
 * and client. On the host, StepEmpoweredChests is called with the chest count and advances the
 * chests one step per call: freeze an offer, place it at a supply anchor, or rebroadcast its
 * state. A tablechest packet from a member claims an offer, and the host then journals and drops
 * its native items. On clients, tablecheststate packets fill _tabletTreasureClient, and
 * TabletChestClientTick builds chest art whose callback sends the claim. Host offers live in
 * _tabletTreasure by run, and client offers are keyed by (room id, placement index).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// Host step for one session. Each call makes at most one change (freeze one offer, place
        /// one offer, or broadcast one offer), so the work is spread over successive calls. A
        /// closing or resetting session releases all of its host chests and art.
        /// </summary>
        private void StepEmpoweredChests(Session s, int extraChests)
        {
            EndlessSession e = s.Endless;
            if (s.Closing || s.Resetting)
            {
                ReleaseTabletChestHost(s.Run);
                return;
            }
            // With no chests, no empowered request, an unpaid or never-entered session, or a
            // missing or failed endless stream, the call does nothing and the retained state is
            // left in place.
            if (extraChests == 0 || s.Plan?.Request.Empowered == null || !s.Paid || !s.EverEntered ||
                e?.Window == null || e.Stream == null || e.Failed)
            {
                return;
            }
            PrepareTabletChestSupport(extraChests);
            if (!_tabletTreasure.TryGetValue(s.Run, out TabletTreasureState state))
            {
                state = new TabletTreasureState { Count = extraChests };
                _tabletTreasure.Add(s.Run, state);
            }
            // The count is fixed when the run's state is first created; a different count later is
            // treated as a broken run rather than silently resized.
            if (state.Count != extraChests) throw new InvalidOperationException("An opened Tablet's treasure count changed.");
            // Offers whose room id is past the window's LastVisiblePhysical are dropped and their
            // art is disposed, which keeps the dictionary bounded to the retained window.
            foreach (var key in state.Offers.Keys.Where(key => key.Room > e.Window.LastVisiblePhysical)
                .ToArray())
            {
                state.Offers[key].Art?.Dispose();
                state.Offers.Remove(key);
            }
            // With no survivors, nothing is frozen, placed or broadcast on this call.
            if (Survivors(s).Count == 0) return;
            foreach (var room in e.Window.Rooms.OrderBy(room => room.Id))
            {
                // Rooms are visited in ascending id order, so freezing order is deterministic for
                // a given window.
                if (!EmpoweredTabletChestRules.Eligible(room) || room.SpineOrdinal < e.MinimumSpine) continue;
                // Placements are chosen per chapter of ten spine rooms (ordinal 27 gives chapter
                // 2), using the session seed. The client repeats this same selection in
                // TabletChestClientPacket, so both sides must agree on seed, chapter and count.
                foreach (EmpoweredTabletChestPlacement placement in EmpoweredTabletChestRules.Select(
                    e.Seed, room.SpineOrdinal / 10L, extraChests))
                {
                    // A placement is frozen only once per (room, index), and only in its own room
                    // with a journal available for that room.
                    if (placement.RoomId != room.Id ||
                        state.Offers.ContainsKey((room.Id, placement.Index)) ||
                        !TryTabletChestJournal(s, room, out RiftCombatJournal journal)) continue;
                    // Hitting 1024 retained offers throws instead of growing further.
                    if (state.Offers.Count >= 1024) throw new
                        InvalidOperationException("Tablet treasure metadata exceeds its retained-window bound.");
                    var offer = new TabletTreasureOffer { Placement = placement, Room = room,
                        Identity = EmpoweredTabletChestRules.Identity(s.Run, room.Id, placement.Index),
                        Journal = journal };
                    // The offer is added before the journal write. If the write throws, the catch
                    // marks it Skipped and rethrows, and the existing key then stops it from ever
                    // being frozen again.
                    state.Offers.Add((room.Id, placement.Index), offer);
                    try
                    {
                        offer.Journal.Append("tablet-chest-frozen",
                            new { v = 1, authority = "empowered-tablet-through-room-treasure-1", run = s.Run, slot = s.Slot,
                                contentHash = s.Plan.ContentHash, requestHash = s.Plan.Request.Empowered.ContentHash, identity = offer.Identity,
                                room = room.Id, roomHash = room.ContentHash, index = placement.Index,
                                extraChests, inventorySeed = e.Seed });
                    }
                    catch { offer.Skipped = true; throw; }
                    // Returning after one freeze limits each call to a single new offer.
                    return;
                }
            }
            // Placement works through frozen offers by room and then index, and skips any that are
            // already decided or whose room is not ready or is retiring.
            foreach (TabletTreasureOffer offer in state.Offers.Values.OrderBy(offer => offer.Room.Id)
                .ThenBy(offer => offer.Placement.Index))
            {
                if (offer.Skipped || offer.Offered || !e.Stream.RoomReady(offer.Room.Id) ||
                    e.Stream.RoomRetiring(offer.Room.Id)) continue;
                // The room's journal must still be the same instance that recorded the freeze.
                // Otherwise the offer is abandoned for good.
                if (!TryTabletChestJournal(s, offer.Room, out RiftCombatJournal live) || !ReferenceEquals(live, offer.Journal))
                { offer.Skipped = true; continue; }
                RiftNativeScene scene = e.Stream.RoomScene(offer.Room.Id);
                int anchors = scene.SupplyAnchorCount(0);
                // Probe counts anchor attempts. Once every anchor of scene 0 has been tried, the
                // offer is journaled as having no safe anchor and is never placed.
                if (offer.Probe >= anchors)
                {
                    offer.Skipped = true;
                    offer.Journal.Append("tablet-chest-no-safe-anchor",
                        new { v = 1, identity = offer.Identity, room = offer.Room.Id, index = offer.Placement.Index,
                            attempts = offer.Probe });
                    _log.LogWarning("Tablet treasure omitted without a fallback: no safe through-room anchor; run=" + s.Run +
                        " room=" + offer.Room.Id + ".");
                    return;
                }
                // Probing starts at ProbeOffset modulo the anchor count and walks forward one
                // anchor per call. For example, with offset 7 and 5 anchors, the probes are 2, 3,
                // 4, 0, 1, and the sixth call skips the offer.
                int lane = offer.Placement.ProbeOffset % anchors;
                int probe = (lane + offer.Probe++) % anchors;
                // Probe was already advanced, so every early return below (no point, blocked lane,
                // spacing clash) moves the next call on to the next anchor.
                if (!scene.TrySupplyPoint(0, probe, out Vector3 point)) return;
                Bounds bounds = EmpoweredTabletChest.PlacementBounds;
                // Converts the world point to room-local coordinates by removing the room origin
                // and undoing the room rotation. The lane test then checks the chest bounds'
                // centre, padded by 0.5 in x and 1 in z.
                Vector3 local = Quaternion.Inverse(scene.RoomRotation(0)) * (point - scene.RoomPoint(0, Vector3.zero));
                if (!EmpoweredTabletChestRules.ClearsTravelLanes(local.x + bounds.center.x, local.z + bounds.center.z,
                    bounds.extents.x + 0.5f, bounds.extents.z + 1f)) return;
                // Spacing is compared squared. Each chest must also clear bloodmist offers,
                // shrines and traders, measured from this candidate point.
                offer.Position = point;
                if (state.Offers.Values.Any(other => ReferenceEquals(other, offer) == false &&
                    (point - other.Position).sqrMagnitude < EmpoweredTabletChestRules.MinimumSpacing *
                    EmpoweredTabletChestRules.MinimumSpacing) || offer.BloodmistCollides(s.BloodmistOffers.Values) ||
                    offer.ShrineCollides(s.Shrines.Rooms.Values) || offer.TraderCollides(e.Traders.Values)) return;
                // Yaw follows the room's rotation about the vertical axis, so chests face the same
                // way as their room.
                offer.Position = point; offer.Yaw = scene.RoomRotation(0).eulerAngles.y;
                try
                {
                    // The offered record is written before the art and the Offered flag. A failed
                    // write leaves the offer Skipped and never visible on the host.
                    offer.Journal.Append("tablet-chest-offered",
                        new { v = 1, identity = offer.Identity, run = s.Run, room = offer.Room.Id,
                            roomHash = offer.Room.ContentHash, index = offer.Placement.Index, position = point,
                            yaw = offer.Yaw });
                    // The art exists only after the offered record is written. Its callback
                    // requests a claim of this offer for the local player.
                    offer.Art = new EmpoweredTabletChest(point, offer.Yaw,
                        () => RequestTabletChest(s.Run, offer.Room.Id, offer.Placement.Index));
                    offer.Offered = true;
                }
                catch { offer.Skipped = true; throw; }
                // Only one offer is placed per call.
                return;
            }
            // Broadcasts at most one due offer per call; BroadcastTabletChest then pushes its next
            // send two units of Now later.
            foreach (TabletTreasureOffer offer in state.Offers.Values)
            {
                if (offer.Offered && Now >= offer.NextSend)
                {
                    BroadcastTabletChest(s, offer);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the offer's state to every member whose phase is "inside", then schedules the next
        /// periodic resend.
        /// </summary>
        private void BroadcastTabletChest(Session s, TabletTreasureOffer offer)
        {
            foreach (Member member in s.Members.Values)
                if (member.Phase == "inside") SendTabletChest(s, member, offer);
            offer.NextSend = Now + 2d;
        }

        /// <summary>
        /// Packs one offer into a tablecheststate packet. The generic fields carry chest data:
        /// actor is the placement index, streamBoss the room id, text the identity, and paid the
        /// claimed flag. Generation, window hash and boss epoch let the client discard state from
        /// an older stream.
        /// </summary>
        private void SendTabletChest(Session s, Member member, TabletTreasureOffer offer)
        {
            RiftWalkPacket packet = Bound(s, member, "tablecheststate");
            packet.endless = true; packet.actor = offer.Placement.Index; packet.streamBoss = offer.Room.Id;
            packet.text = offer.Identity; packet.lootPosition = offer.Position; packet.yaw = offer.Yaw;
            packet.paid = offer.Attempted; packet.streamGeneration = s.Endless.Generation;
            packet.streamHash = s.Endless.Window.ContentHash;
            packet.streamBossEpoch = GetEndlessBossSelectionEpoch(s); Send(member.Peer, packet);
        }

        /// <summary>
        /// Handles a member's claim. It returns false only for other packet kinds. Any tablechest
        /// packet is consumed, and a claim that fails a check is ignored without a reply.
        /// </summary>
        private bool TryTabletChestHostPacket(long peer, RiftWalkPacket packet)
        {
            // A claim counts only if it matches the live session and its plan hash, the member's
            // token and dismissal floor, a valid, not-downed player with the member's character,
            // the current stream generation, window hash and boss epoch, and a frozen, offered,
            // unskipped offer with the same identity.
            if (packet.kind != "tablechest") return false;
            if (!_sessions.TryGetValue(packet.slot, out Session s) || s.Run != packet.run ||
                s.Closing || s.Resetting || !s.Paid || !s.EverEntered || s.Plan?.Request.Empowered == null
                || s.Plan.ContentHash != packet.hash || !s.Members.TryGetValue(peer, out Member member) ||
                member.Token != packet.token || member.Phase != "inside" || !member.Ready ||
                !member.Eligible || packet.dismissedBefore != CurrentDismissalFloor(member.Character) ||
                !PlayerFor(peer, out long character, out Vector3 position, out bool valid) || !valid ||
                character != member.Character || RevivalService.IsDowned(s.Run, character) || packet.blocked ||
                s.Endless?.Stream == null || s.Endless.Window == null || s.Endless.Failed ||
                packet.streamGeneration != s.Endless.Generation || member.EndlessGeneration != s.Endless.Generation ||
                packet.streamHash != s.Endless.Window.ContentHash || packet.streamBossEpoch != GetEndlessBossSelectionEpoch(s) ||
                member.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s) ||
                !_tabletTreasure.TryGetValue(s.Run, out TabletTreasureState state) ||
                !state.Offers.TryGetValue((packet.streamBoss, packet.actor), out TabletTreasureOffer offer) ||
                offer.Identity != packet.text || !offer.Offered || offer.Skipped || !EmpoweredTabletChestRules.Eligible(offer.Room))
                return true;
            // A repeated claim on an attempted chest only resends its state to that member, so the
            // items are never created twice.
            if (offer.Attempted) { SendTabletChest(s, member, offer); return true; }
            EndlessSession window = s.Endless;
            // The room must still be in range and ready, with the same journal and content hash,
            // and the player must be inside that room within 4 units of the chest (16 is the
            // squared distance).
            if (offer.Room.SpineOrdinal < window.MinimumSpine || !window.Stream.RoomReady(offer.Room.Id) ||
                window.Stream.RoomRetiring(offer.Room.Id) || !TryTabletChestJournal(s, offer.Room, out RiftCombatJournal journal) ||
                !ReferenceEquals(journal, offer.Journal) ||
                !window.Window.Rooms.Any(room => room.Id == offer.Room.Id && room.ContentHash == offer.Room.ContentHash) ||
                window.Stream.RoomScene(offer.Room.Id)?.ContainsPosition(position) != true ||
                (position - offer.Position).sqrMagnitude > 16f) return true;
            try
            {
                // Attempted is set before any journal or item work. Any later failure leaves the
                // chest claimed, and the catch gives no retry, so one claim yields at most one
                // try.
                offer.Attempted = true; offer.Art?.SetClaimed(true);
                offer.Journal.Append("tablet-chest-preparing",
                    new { v = 1, identity = offer.Identity, run = s.Run, room = offer.Room.Id,
                        roomHash = offer.Room.ContentHash, index = offer.Placement.Index, character,
                        peer });
                IReadOnlyList<ItemDrop.ItemData> created = EmpoweredTabletRewards.CreateChestItems(
                    s.Plan, s.Run, offer.Room.Id, offer.Placement.Index, character);
                // A null item list or more than MaximumTabletChestItems items aborts the claim
                // before anything is dropped.
                if (created == null || created.Count > MaximumTabletChestItems)
                    throw new InvalidOperationException("Tablet treasure exceeds its native publication bound.");
                var items = new List<(ItemDrop.ItemData Item, byte[] Payload, string Digest)>();
                var detached = new HashSet<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in created)
                {
                    // Each item needs a drop prefab and a stack from 1 to its max stack size. It
                    // must appear only once and must not be the prefab's own ItemDrop data, so
                    // only separate item instances are dropped.
                    if (item?.m_dropPrefab == null || item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize ||
                        !detached.Add(item) || ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData))
                        throw new InvalidOperationException("Tablet treasure must contain detached exact native items.");
                    byte[] payload = TabletChestPayload(item);
                    items.Add((item, payload, TabletChestDigest(payload)));
                }
                // The claimed record lists every item digest before the first drop, so the journal
                // holds the full intended set even if a later drop fails.
                offer.Journal.Append("tablet-chest-claimed",
                    new { v = 1, identity = offer.Identity, run = s.Run, room = offer.Room.Id,
                        roomHash = offer.Room.ContentHash, index = offer.Placement.Index, character,
                        peer, itemDigests = items.Select(item => item.Digest).ToArray() });
                // Each item gets an intent record before its drop and a published record after it.
                // An intent with no matching published record marks the item whose drop failed.
                for (int index = 0; index < items.Count; index++)
                {
                    var item = items[index];
                    offer.Journal.Append("tablet-chest-item-intent", new { v = 1, identity = offer.Identity, index,
                        item = item.Item.m_dropPrefab.name, stack = item.Item.m_stack, digest = item.Digest,
                        savedVersion = 110, payload = Convert.ToBase64String(item.Payload) });
                    // Items sit in rows of three, rotated by the chest yaw. Column x is -0.3, 0 or
                    // 0.3 and height is 0.7. Depth grows 0.15 per row from 1.3, using integer
                    // division: index 4 lands at x 0, depth 1.45.
                    Vector3 offset = Quaternion.Euler(0f, offer.Yaw, 0f) *
                        new Vector3((index % 3 - 1) * .3f, .7f, 1.3f + index / 3 * .15f);
                    ItemDrop drop = ItemDrop.DropItem(item.Item, item.Item.m_stack,
                        offer.Position + offset, Quaternion.identity);
                    ZNetView view = drop?.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) throw new InvalidOperationException(
                        "Tablet treasure lacks native publication proof; no automatic redrop is permitted.");
                    // The dropped item is saved again and its digest must equal the frozen one. A
                    // mismatch throws and leaves the drop in the world.
                    string publishedDigest = TabletChestDigest(TabletChestPayload(drop.m_itemData));
                    if (publishedDigest != item.Digest)
                        throw new InvalidOperationException(
                            "Tablet treasure native payload differs from its frozen intent; retained without redrop.");
                    // The object's network owner and id are journaled so each published item can
                    // be traced to its world object.
                    ZDOID id = view.GetZDO().m_uid;
                    offer.Journal.Append("tablet-chest-item-published", new
                    {
                        v = 1,
                        identity = offer.Identity,
                        index,
                        owner = id.UserID,
                        objectId = id.ID,
                        digest = item.Digest,
                        publishedDigest
                    });
                }
                offer.Published = true;
                offer.Journal.Append("tablet-chest-completed",
                    new { v = 1, identity = offer.Identity, drops = items.Count });
                BroadcastTabletChest(s, offer);
            }
            catch (Exception error)
            {
                // Failures are only logged. If the claim had started, the chest stays shown as
                // claimed and members get that state at once.
                _log.LogError("Tablet treasure retained without retry, refund or replacement: " + error);
                if (offer.Attempted) { offer.Art?.SetClaimed(true); BroadcastTabletChest(s, offer); }
            }
            return true;
        }

        /// <summary>
        /// Serializes an item with a leading version byte of 110, which the intent record reports
        /// as savedVersion. A payload over MaximumTabletChestItemBytes throws, so the journal
        /// record stays bounded.
        /// </summary>
        private static byte[] TabletChestPayload(ItemDrop.ItemData item)
        {
            ZPackage package = new ZPackage(); package.Write((byte)110); item.Save(package);
            byte[] bytes = package.GetArray();
            if (bytes.Length > MaximumTabletChestItemBytes) throw new InvalidOperationException(
                "Tablet treasure item evidence exceeds its bounded journal record.");
            return bytes;
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes as 64 lowercase hex characters, with the dashes from
        /// BitConverter removed.
        /// </summary>
        private static string TabletChestDigest(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Client side of tablecheststate. It returns false only for other kinds and consumes every
        /// matching packet, even rejected ones.
        /// </summary>
        private bool TabletChestClientPacket(RiftWalkPacket packet)
        {
            if (packet.kind != "tablecheststate") return false;
            // The packet must match this endless visit's generation, window hash and boss epoch,
            // carry an index within the local chest count, name a room in the local window, and
            // give a valid anchor for the slot.
            if (!SameEndlessVisit(packet) || !HasMarker || _phase != "inside" || _admissionPlan?.Request.Empowered == null
                || _endlessLocal == null || _endlessWindow == null || _tabletTreasureClientCount <= 0 ||
                packet.streamGeneration != _endlessGeneration || packet.streamHash != _endlessWindow.ContentHash ||
                packet.streamBossEpoch != _endlessBossEpoch || packet.actor < 0 ||
                packet.actor >= _tabletTreasureClientCount || !_endlessWindow.Rooms.Any(a => a.Id == packet.streamBoss) ||
                !RiftWalkSpace.ValidAnchor(_slot, packet.lootPosition.x, packet.lootPosition.y, packet.lootPosition.z,
                packet.yaw)) return true;
            // The room is rebuilt from the local seed, and the identity and placement are checked
            // against the client's own copy of the host's selection, so the host can only describe
            // chests both sides agree exist.
            EndlessRiftStreamRoom room = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, packet.streamBoss);
            if (!EmpoweredTabletChestRules.Eligible(room) || packet.text != EmpoweredTabletChestRules.Identity(
                _run, room.Id, packet.actor) || !EmpoweredTabletChestRules.Select(_endlessSeed,
                room.SpineOrdinal / 10L, _tabletTreasureClientCount)
                .Any(placement => placement.RoomId == room.Id && placement.Index == packet.actor) ||
                _endlessLocal.RoomScene(room.Id)?.ContainsPosition(packet.lootPosition) != true) return true;
            var key = (room.Id, packet.actor);
            if (_tabletTreasureClient.TryGetValue(key, out TabletTreasureClientOffer existing))
            {
                // Repeats must keep the same identity, a position within about 0.03 units (0.001
                // squared) and a yaw within 0.01 degrees, or they are ignored. The claimed flag
                // only ever turns on.
                if (existing.Identity != packet.text || (existing.Position - packet.lootPosition).sqrMagnitude > .001f ||
                    Mathf.Abs(Mathf.DeltaAngle(existing.Yaw, packet.yaw)) > .01f) return true;
                existing.Claimed |= packet.paid; existing.Art?.SetClaimed(existing.Claimed);
                return true;
            }
            // Beyond 1024 tracked chests new offers are dropped. New entries get no art here;
            // TabletChestClientTick builds it.
            if (_tabletTreasureClient.Count >= 1024) return true;
            _tabletTreasureClient.Add(key, new TabletTreasureClientOffer { Room = room.Id,
                Index = packet.actor, Identity = packet.text, Position = packet.lootPosition,
                Yaw = packet.yaw, Claimed = packet.paid });
            return true;
        }

        /// <summary>
        /// Per-frame client pass. A run change first clears all client chest state. The chest count
        /// becomes zero when the admission plan has no empowered request, which blocks further
        /// packets in TabletChestClientPacket.
        /// </summary>
        private void TabletChestClientTick(int extraChests)
        {
            if (_tabletTreasureClientRun != _run) ReleaseTabletChests(false);
            _tabletTreasureClientRun = _run;
            _tabletTreasureClientCount = _admissionPlan?.Request.Empowered == null ? 0 : extraChests;
            Player player = Player.m_localPlayer;
            bool present = player != null && !player.IsDead() && !player.IsTeleporting() && _phase == "inside" &&
                HasMarker && _paidLocal && LocalReady && _endlessLocal != null && _tabletTreasureClientCount > 0;
            // Keys are copied so entries can be removed during the loop. Offers whose room has
            // left the local stream are dropped, with art disposed only if this client built it.
            foreach (var key in _tabletTreasureClient.Keys.ToArray())
            {
                TabletTreasureClientOffer offer = _tabletTreasureClient[key];
                if (_endlessLocal == null || !_endlessLocal.HasRoom(offer.Room))
                {
                    if (offer.OwnsArt) offer.Art?.Dispose();
                    _tabletTreasureClient.Remove(key);
                    continue;
                }
                bool ready = present && _endlessLocal.RoomReady(offer.Room) && !_endlessLocal.RoomRetiring(offer.Room);
                if (offer.Art == null && ready)
                {
                    // Until chest art support is ready, the pass prepares it and ends early; the
                    // remaining offers wait for a later tick.
                    if (!EmpoweredTabletChest.Ready)
                    {
                        PrepareTabletChestSupport(_tabletTreasureClientCount);
                        return;
                    }
                    // On a host the client entry reuses the host offer's art instead of building a
                    // second object. OwnsArt stays false, so this loop never hides or disposes art
                    // the host controls.
                    if (ZNet.instance.IsServer() && _tabletTreasure.TryGetValue(_run, out TabletTreasureState state) &&
                        state.Offers.TryGetValue(key, out TabletTreasureOffer hostOffer))
                    {
                        offer.Art = hostOffer.Art;
                    }
                    else
                    {
                        offer.Art = new EmpoweredTabletChest(offer.Position, offer.Yaw,
                            () => RequestTabletChest(_run, offer.Room, offer.Index));
                        offer.OwnsArt = true;
                    }
                    offer.Art?.SetClaimed(offer.Claimed);
                    // At most one chest's art is built per tick.
                    break;
                }
                // Owned art is shown only while the player is present and the room is ready and
                // not retiring.
                if (offer.OwnsArt) offer.Art?.SetVisible(ready);
            }
        }

        /// <summary>
        /// Art callback. It sends a claim only while the local player can act inside this run. The
        /// run captured at creation must equal the current run, so art from an earlier run cannot
        /// claim.
        /// </summary>
        private void RequestTabletChest(string run, long room, int index)
        {
            Player player = Player.m_localPlayer;
            if (run != _run || player == null || player.IsDead() || player.IsTeleporting() || _phase != "inside" ||
                !HasMarker || !_paidLocal || !LocalReady || MenuInput.OtherUi || TreeWindow.IsOpen ||
                RevivalPlayer.BlocksActions(player)) return;
            RiftWalkPacket packet = Local("tablechest");
            packet.streamBoss = room; packet.actor = index;
            // The identity is recomputed from run, room and index, and the host's check requires
            // it to match the frozen offer.
            packet.text = EmpoweredTabletChestRules.Identity(run, room, index); Request(packet);
        }

        /// <summary>
        /// Disposes art for every host offer of the run and forgets the run's state. It is safe for
        /// runs that have no state.
        /// </summary>
        private void ReleaseTabletChestHost(string run)
        {
            if (!_tabletTreasure.TryGetValue(run, out TabletTreasureState state)) return;
            foreach (TabletTreasureOffer offer in state.Offers.Values) offer.Art?.Dispose();
            _tabletTreasure.Remove(run);
        }

        /// <summary>
        /// Clears client chest state, disposing only art this client built. Host state for all runs
        /// is released only when the world closes.
        /// </summary>
        private void ReleaseTabletChests(bool worldClosed)
        {
            foreach (TabletTreasureClientOffer offer in _tabletTreasureClient.Values)
                if (offer.OwnsArt) offer.Art?.Dispose();
            _tabletTreasureClient.Clear(); _tabletTreasureClientRun = ""; _tabletTreasureClientCount = 0;
            if (worldClosed) foreach (string run in _tabletTreasure.Keys.ToArray()) ReleaseTabletChestHost(run);
        }

        /// <summary>
        /// Returns an experience multiplier for a rift actor when its plan has an empowered
        /// request. The plan comes from the actor's loot profile, or, for a carrier-wing child,
        /// from its stored run and slot.
        /// </summary>
        internal bool TryTabletExperienceMultiplier(ZDO actor, out float multiplier)
        {
            multiplier = 1f;
            if (!TryActorXpContext(actor, out bool bossScaling)) return false;
            RiftPlan plan = null; bool named = false;
            if (RiftLootBridge.TryProfile(actor, out RiftLootBridge.Profile profile))
            {
                plan = profile.Plan; named = profile.Actor.Named;
            }
            else if (RiftCarrierWing.OwnedChild(actor))
            {
                string run = actor.GetString("mellarel.beyond.rift.run", "");
                int slot = actor.GetInt("mellarel.beyond.rift.slot", -1);
                if (_sessions.TryGetValue(slot, out Session session) && session.Run == run && session.Paid &&
                    !session.Resetting && !session.Closing) plan = session.Plan;
                // When no host session matches, the local admission plan is used if the run and
                // slot are this client's and it has paid and holds the marker.
                if (plan == null && run == _run && slot == _slot && _paidLocal && HasMarker) plan = _admissionPlan;
            }
            if (plan?.Request.Empowered == null) return false;
            // Named actors also get the boss-drop factor: experience 1.5 times boss drops 2 gives
            // 3. The result is accepted only if finite and at least 1; otherwise the method
            // returns false.
            multiplier = EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.Experience) *
                (named ? EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.BossDrops) : 1f);
            return float.IsFinite(multiplier) && multiplier >= 1f;
        }

        /// <summary>
        /// Server-only loot context for a chest whose claim has started. It needs a live paid
        /// session with the same plan hash, an inside, arrived, eligible and ready member for the
        /// character, and a reward boss tier.
        /// </summary>
        internal bool TryTabletChestRewardContext(RiftPlan plan, string run, long room, int index, long character,
            out LootDrops.Context context, out int bossTier)
        {
            context = null; bossTier = 0;
            if (_disposed || ZNet.instance?.IsServer() != true || plan.Request.Empowered == null ||
                !_tabletTreasure.TryGetValue(run, out TabletTreasureState state) ||
                !state.Offers.TryGetValue((room, index), out TabletTreasureOffer offer) || !offer.Offered ||
                offer.Skipped || !offer.Attempted || !EmpoweredTabletChestRules.Eligible(offer.Room)) return false;
            Session session = _sessions.Values.FirstOrDefault(s => s.Run == run && s.Paid && s.EverEntered &&
                !s.Closing && !s.Resetting && s.Plan?.ContentHash == plan.ContentHash);
            if (session == null || !session.Members.Values.Any(m => m.Character == character && m.Arrived &&
                m.Eligible && m.Ready && m.Phase == "inside") || !TryRewardBossTier(run, out bossTier)) return false;
            // Biome and level come from the loot floor for the request's rank and balance rule.
            // The event id is tied to the chest identity, and quantity and rarity come from the
            // tablet's Thread multiplier and rarity bonus.
            int floor = RiftTierProgression.LootFloor(plan.Request.Rank, plan.Request.BalanceRule);
            context = new LootDrops.Context
            {
                Source = "dungeon-chest",
                EventId = "tablet-chest:" + offer.Identity,
                Biome = FloorCatalog.Biome(floor),
                Level = FloorCatalog.LootLevel(floor),
                Pos = offer.Position,
                Quantity = EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.Thread),
                Rarity = EmpoweredTabletRewards.RarityBonus(plan, false),
                NoExtra = true,
                Corrupted = false
            };
            return true;
        }

        /// <summary>
        /// Any of an endless local stream, an endless menu plan or an endless opening in progress
        /// makes the menu treat the rift as endless.
        /// </summary>
        internal bool MenuEndless => _endlessLocal != null || (MenuPlan?.IsEndless ?? false) || _openingEndless;
        internal string RequestEndlessOpen() => RequestOpen(1);
        /// <summary>
        /// Chapter is the room ordinal divided by ten, with negatives clamped to 0: ordinal 37
        /// gives chapter 3.
        /// </summary>
        internal long EndlessChapter => Math.Max(0L, EndlessRoomOrdinal) / 10L;
        /// <summary>
        /// Gives 0 unless the local player stands inside the local stream. Otherwise the room at or
        /// nearest the player is rebuilt from the seed for its spine ordinal.
        /// </summary>
        internal long EndlessRoomOrdinal => _endlessLocal == null || Player.m_localPlayer == null || !_endlessLocal.ContainsPosition(Player.m_localPlayer.transform.position) ? 0L : EndlessRiftStreamPlanner.GetRoom(_endlessSeed, _endlessLocal.RoomAtOrNearest(Player.m_localPlayer.transform.position)).SpineOrdinal;

        /// <summary>
        /// On a server it reports the first endless session in which the local peer's member is not
        /// outside. Otherwise it uses the client-side status while the menu is endless, and an
        /// empty string when it is not.
        /// </summary>
        internal string EndlessStatus
        {
            get
            {
                if (ZNet.instance?.IsServer() == true)
                {
                    foreach (Session session in _sessions.Values)
                        if (session.Endless != null && session.Members.TryGetValue(ZNet.GetUID(), out Member member) &&
                            member.Phase != "outside") return session.Endless.Status;
                }
                return MenuEndless ? _endlessStatus : "";
            }
        }

        /// <summary>
        /// Returns the slot's origin from RiftWalkSpace as a Vector3.
        /// </summary>
        private static Vector3 SceneOrigin(int slot, RiftPlan plan)
        {
            (float X, float Y, float Z) origin = RiftWalkSpace.Origin(slot);
            return new Vector3(origin.X, origin.Y, origin.Z);
        }
    }
}
