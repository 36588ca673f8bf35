/*
 * Places and pays out bonus treasure chests for empowered Tablet runs inside an endless rift
 * stream, with a host side and a client side. On the host, StepEmpoweredChests runs once per
 * session step. It freezes chest placements into the room's combat journal, anchors them one
 * candidate point at a time, spawns the chest art, and rebroadcasts each chest's state to members
 * every two seconds. Clients check each "tablecheststate" packet against their own stream and
 * record it, and TabletChestClientTick turns those records into chest art. Interacting with a
 * chest sends a "tablechest" request, which the host checks before dropping journaled,
 * digest-verified items exactly once. Host state lives in _tabletTreasure keyed by run, and client
 * state lives in _tabletTreasureClient keyed by (room, index).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Each call does at most one unit of work. It freezes one new placement, or tries one anchor
    /// candidate for one offer, or broadcasts one due offer, and returns after the first of these
    /// that applies. Several rejections return early as well, so the broadcast loop at the end only
    /// runs when nothing needed freezing or anchoring.
    /// </summary>
    private void StepEmpoweredChests(Session s, int extraChests)
    {
        EndlessSession e = s.Endless;
        // A closing or resetting session drops all host chest art and state for its run.
        if (s.Closing || s.Resetting)
        {
            ReleaseTabletChestHost(s.Run);
            return;
        }
        if (extraChests == 0 || s.Plan?.Request.Empowered == null || !s.Paid
            || !s.EverEntered || e?.Window == null || e.Stream == null || e.Failed)
            return;
        // Called on every active step, before any per-run state is read or created.
        PrepareTabletChestSupport(extraChests);
        // The per-run state records the chest count seen first; a later step with a different
        // count throws rather than reinterpreting the frozen placements.
        if (!_tabletTreasure.TryGetValue(s.Run, out TabletTreasureState treasure))
            _tabletTreasure.Add(s.Run, treasure = new TabletTreasureState { Count = extraChests });
        if (treasure.Count != extraChests)
            throw new InvalidOperationException("An opened Tablet's treasure count changed.");

        // Offers whose room is no longer live are dropped and their art disposed; the keys are
        // copied with ToArray so removal during the loop is allowed.
        foreach ((long room, int index) in treasure.Offers.Keys.Where(key => !e.Stream.RoomLive(key.Item1)).ToArray())
        {
            treasure.Offers[(room, index)].Art?.Dispose();
            treasure.Offers.Remove((room, index));
        }
        // With no survivors nothing new is frozen or anchored, and no state is rebroadcast.
        if (Survivors(s).Count == 0) return;

        // Rooms are visited in id order, so the order in which placements are frozen does not
        // depend on window order. The chapter passed to Select is SpineOrdinal / 10; for example
        // ordinal 37 gives chapter 3.
        foreach (EndlessRiftStreamRoom room in e.Window.Rooms.OrderBy(value => value.Id))
        {
            if (!EmpoweredTabletChestRules.Eligible(room) || room.SpineOrdinal < e.MinimumSpine) continue;
            foreach (EmpoweredTabletChestPlacement placement
                in EmpoweredTabletChestRules.Select(e.Seed, room.SpineOrdinal / 10, extraChests))
            {
                // Placements for other rooms, placements already frozen and rooms without a
                // journal are passed over.
                if (placement.RoomId != room.Id || treasure.Offers.ContainsKey((room.Id, placement.Index))
                    || !TryTabletChestJournal(s, room, out RiftCombatJournal journal)) continue;
                // The offer table is capped at 1024 entries; reaching the cap throws instead of
                // growing.
                if (treasure.Offers.Count >= 1024)
                    throw new InvalidOperationException("Tablet treasure metadata exceeds its retained-window bound.");
                TabletTreasureOffer offer = new()
                {
                    Placement = placement,
                    Room = room,
                    Identity = EmpoweredTabletChestRules.Identity(s.Run, room.Id, placement.Index),
                    Journal = journal
                };
                // The offer is added before the journal write. If the write throws, the offer
                // stays marked Skipped, so ContainsKey keeps it from being frozen again and the
                // anchoring loop ignores it.
                treasure.Offers.Add((room.Id, placement.Index), offer);
                try
                {
                    offer.Journal.Append("tablet-chest-frozen", new { v = 1,
                        scheme = "empowered-tablet-through-room-treasure-1", run = s.Run, slot = s.Slot, plan = s.Plan.ContentHash,
                        request = s.Plan.Request.Empowered.ContentHash, chest = offer.Identity, room = room.Id,
                        roomHash = room.ContentHash, index = placement.Index, chests = extraChests, seed = e.Seed });
                }
                catch { offer.Skipped = true; throw; }
                // Only one placement is frozen per step.
                return;
            }
        }

        // Offers are anchored in (room, index) order.
        foreach (TabletTreasureOffer offer in treasure.Offers.Values.OrderBy(value => value.Room.Id)
            .ThenBy(value => value.Placement.Index))
        {
            if (offer.Skipped || offer.Offered || !e.Stream.RoomReady(offer.Room.Id) || e.Stream.RoomRetiring(offer.Room.Id)) continue;
            // The room's journal must still be the same instance that recorded the freeze; if it
            // is not, the offer is permanently skipped.
            if (!TryTabletChestJournal(s, offer.Room, out RiftCombatJournal journal) || !ReferenceEquals(journal, offer.Journal))
            {
                offer.Skipped = true;
                continue;
            }

            RiftNativeScene scene = e.Stream.RoomScene(offer.Room.Id);
            int candidateCount = scene.SupplyCandidateCount(0);
            // Probe counts candidates already tried. When it reaches the candidate count the offer
            // is abandoned and logged. A room with zero candidates is abandoned at once, which
            // also avoids a modulo by zero below.
            if (offer.Probe >= candidateCount)
            {
                offer.Skipped = true;
                offer.Journal.Append("tablet-chest-no-safe-anchor", new { v = 1, id = offer.Identity,
                    room = offer.Room.Id, index = offer.Placement.Index, probed = offer.Probe });
                _log.LogWarning($"Tablet treasure omitted without a fallback: no safe through-room anchor; run={s.Run} room={offer.Room.Id}.");
                return;
            }
            // Probing starts at a placement-specific offset and wraps. For example, ProbeOffset 7
            // with 5 candidates starts at 2 and then visits 3, 4, 0, 1.
            int first = offer.Placement.ProbeOffset % candidateCount;
            // The post-increment consumes a candidate even when the point is rejected below, so
            // every rejection moves the next step on to a new point.
            int probe = offer.Probe++;
            if (!scene.TrySupplyPoint(0, (first + probe) % candidateCount, out Vector3 point)) return;
            Bounds placement = EmpoweredTabletChest.PlacementBounds;
            // Converts the world point into room-local coordinates by subtracting the room origin
            // and undoing the room rotation.
            Vector3 local = Quaternion.Inverse(scene.RoomRotation(0)) * (point - scene.RoomPoint(0, Vector3.zero));
            // The travel-lane test uses the chest bounds' centre in room space, with its half-size
            // widened by 0.5 on x and 1 on z.
            if (!EmpoweredTabletChestRules.ClearsTravelLanes(local.x + placement.center.x,
                local.z + placement.center.z, placement.extents.x + 0.5f, placement.extents.z + 1f)) return;
            // Rejects the point if it crowds another Tablet chest, any bloodmist offer whose
            // outcome is not "armed", an active shrine or a trader.
            if (treasure.Offers.Values.Any(other => !ReferenceEquals(other, offer) && Vector3.Distance(
                other.Position, point) < MinimumChestSpacing)
                || s.BloodmistOffers.Values.Any(other => other.Outcome != "armed" && Vector3.Distance(
                other.Position, point) < MinimumChestSpacing)
                || s.Shrines.Rooms.Values.Any(other => s.Shrines.Active(other)
                    && Vector3.Distance(other.Primary, point) < MinimumInteractableSpacing)
                || e.Traders.Values.Any(other => Vector3.Distance(other.Position, point) < MinimumInteractableSpacing))
                return;
            // Position and yaw are set before the journal write so the "offered" record carries
            // them.
            offer.Position = point;
            offer.Yaw = scene.RoomRotation(0).eulerAngles.y;
            try
            {
                offer.Journal.Append("tablet-chest-offered", new { v = 1, id = offer.Identity, run = s.Run,
                    room = offer.Room.Id, roomHash = offer.Room.ContentHash, index = offer.Placement.Index,
                    position = offer.Position, yaw = offer.Yaw });
                // The chest's interaction callback repeats the room-liveness and journal-identity
                // checks at click time, then passes the session's survivors with the room and
                // index.
                offer.Art = new EmpoweredTabletChest(offer.Position, offer.Yaw, () =>
                {
                    if (offer.Room.SpineOrdinal < e.MinimumSpine || !e.Stream.RoomReady(offer.Room.Id)
                        || e.Stream.RoomRetiring(offer.Room.Id)
                        || !TryTabletChestJournal(s, offer.Room, out RiftCombatJournal currentJournal)
                        || !ReferenceEquals(currentJournal, offer.Journal)) return;
                    RequestTabletChest(s, Survivors(s), offer.Room.Id, offer.Placement.Index, offer);
                });
                offer.Offered = true;
                return;
            }
            catch { offer.Skipped = true; throw; }
        }

        // At most one due offer is rebroadcast per step.
        foreach (TabletTreasureOffer offer in treasure.Offers.Values)
            if (offer.Offered && Now >= offer.NextSend) { BroadcastTabletChest(s, offer); break; }
    }

    /// <summary>
    /// Sends the state only to members whose phase is "inside", then schedules the next send two
    /// seconds later.
    /// </summary>
    private void BroadcastTabletChest(Session s, TabletTreasureOffer offer)
    {
        foreach (Member member in s.Members.Values)
            if (member.Phase == "inside") SendTabletChest(s, member, offer);
        offer.NextSend = Now + 2d;
    }

    private void SendTabletChest(Session s, Member member, TabletTreasureOffer offer)
    {
        // Field mapping that the client reads back: actor carries the placement index, streamBoss
        // the room id, text the identity, and paid whether a claim was attempted.
        RiftWalkPacket packet = Bound(s, member, "tablecheststate");
        packet.endless = true;
        packet.actor = offer.Placement.Index;
        packet.streamBoss = offer.Room.Id;
        packet.text = offer.Identity;
        packet.lootPosition = offer.Position;
        packet.yaw = offer.Yaw;
        packet.paid = offer.Attempted;
        packet.streamGeneration = s.Endless.Generation;
        packet.streamHash = s.Endless.Window.ContentHash;
        packet.streamBossEpoch = GetEndlessBossSelectionEpoch(s);
        Send(member.Peer, packet);
    }

    /// <summary>
    /// Returns false only for other packet kinds. Every "tablechest" packet counts as handled,
    /// including ones rejected silently by the checks below.
    /// </summary>
    private bool TryTabletChestHostPacket(long peer, RiftWalkPacket packet)
    {
        if (packet.kind != "tablechest") return false;
        // The request must match the live session, the member's token, readiness, eligibility and
        // dismissal floor, and a living, non-downed player. It must also match the current stream
        // generation, window hash and boss epoch, plus a frozen, offered and unskipped chest with
        // the same identity.
        if (!_sessions.TryGetValue(packet.slot, out Session s) || s.Run != packet.run || s.Closing || s.Resetting
            || !s.Paid || !s.EverEntered || s.Plan?.Request.Empowered == null || s.Plan.ContentHash != packet.hash
            || !s.Members.TryGetValue(peer, out Member member) || member.Token != packet.token || member.Phase != "inside"
            || !member.Ready || !member.Eligible || packet.dismissedBefore != CurrentDismissalFloor(member.Character)
            || !PlayerFor(peer, out long chosenId, out Vector3 point, out bool live) || !live
            || chosenId != member.Character || RevivalService.IsDowned(s.Run, chosenId) || packet.blocked
            || s.Endless?.Stream == null || s.Endless.Window == null || s.Endless.Failed
            || packet.streamGeneration != s.Endless.Generation || member.EndlessGeneration != s.Endless.Generation
            || packet.streamHash != s.Endless.Window.ContentHash || packet.streamBossEpoch != GetEndlessBossSelectionEpoch(s)
            || member.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s)
            || !_tabletTreasure.TryGetValue(s.Run, out TabletTreasureState treasure)
            || !treasure.Offers.TryGetValue((packet.streamBoss, packet.actor), out TabletTreasureOffer offer)
            || offer.Identity != packet.text || !offer.Offered || offer.Skipped
            || !EmpoweredTabletChestRules.Eligible(offer.Room))
            return true;
        // A chest that has already been claimed only resends its state to the requester, so a
        // repeated request never drops items twice.
        if (offer.Attempted)
        {
            SendTabletChest(s, member, offer);
            return true;
        }

        EndlessSession e = s.Endless;
        // The room must still be current, use the same journal and have the same content hash in
        // the window. The player must stand inside that room's scene and within 4 units of the
        // chest.
        if (offer.Room.SpineOrdinal < e.MinimumSpine || !e.Stream.RoomReady(offer.Room.Id)
            || e.Stream.RoomRetiring(offer.Room.Id)
            || !TryTabletChestJournal(s, offer.Room, out RiftCombatJournal journal)
            || !ReferenceEquals(journal, offer.Journal)
            || !e.Window.Rooms.Any(room => room.Id == offer.Room.Id && room.ContentHash == offer.Room.ContentHash)
            || e.Stream.RoomScene(offer.Room.Id)?.ContainsPosition(point) != true
            || Vector3.Distance(point, offer.Position) > 4f) return true;

        try
        {
            // Attempted is set before any item is built or dropped, so every later failure leaves
            // the chest claimed with no retry.
            offer.Attempted = true;
            offer.Art?.SetClaimed(true);
            offer.Journal.Append("tablet-chest-preparing", new { v = 1, id = offer.Identity, run = s.Run,
                room = offer.Room.Id, roomHash = offer.Room.ContentHash, index = offer.Placement.Index,
                actor = chosenId, peer });
            // The item list is built from the plan, run, room, placement index and claiming
            // character.
            IReadOnlyList<ItemDrop.ItemData> prepared = EmpoweredTabletRewards.CreateChestItems(
                s.Plan, s.Run, offer.Room.Id, offer.Placement.Index, chosenId);
            if (prepared == null || prepared.Count > MaximumTabletChestItems)
                throw new InvalidOperationException("Tablet treasure exceeds its native publication bound.");
            List<(ItemDrop.ItemData Item, byte[] Payload, string Digest)> payloads = [];
            HashSet<ItemDrop.ItemData> exactItems = [];
            foreach (ItemDrop.ItemData item in prepared)
            {
                // Each item needs a drop prefab and a stack between 1 and its max stack size. It
                // must be a distinct instance and not the prefab's own ItemData template.
                if (item?.m_dropPrefab == null || item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize
                    || !exactItems.Add(item) || ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData))
                    throw new InvalidOperationException("Tablet treasure must contain detached exact native items.");
                // All payloads and digests are computed first, so the "claimed" record lists every
                // digest before the first drop.
                byte[] payload = TabletChestPayload(item);
                payloads.Add((item, payload, TabletChestDigest(payload)));
            }
            offer.Journal.Append("tablet-chest-claimed", new { v = 1, id = offer.Identity, run = s.Run,
                room = offer.Room.Id, roomHash = offer.Room.ContentHash, index = offer.Placement.Index,
                actor = chosenId, peer, digests = payloads.Select(item => item.Digest).ToArray() });
            // Each item writes an intent record with its base64 payload, is dropped, and then its
            // dropped copy is checked against the intent.
            for (int index = 0; index < payloads.Count; index++)
            {
                var published = payloads[index];
                offer.Journal.Append("tablet-chest-item-intent", new { v = 1, id = offer.Identity, index,
                    prefab = published.Item.m_dropPrefab.name, stack = published.Item.m_stack,
                    digest = published.Digest, type = 110, payload = Convert.ToBase64String(published.Payload) });
                // Drops form rows of three in front of the chest, rotated by its yaw. index % 3 -
                // 1 gives x offsets of -0.3, 0 and 0.3, and each further row moves 0.15 forward
                // from 1.3. For example, index 4 lands at x 0, y 0.7, z 1.45.
                Vector3 dropOffset = Quaternion.Euler(0f, offer.Yaw, 0f)
                    * new Vector3((index % 3 - 1) * 0.3f, 0.7f, 1.3f + (index / 3) * 0.15f);
                ItemDrop drop = ItemDrop.DropItem(published.Item, published.Item.m_stack,
                    offer.Position + dropOffset, Quaternion.identity);
                ZNetView dropView = drop?.GetComponent<ZNetView>();
                // A drop without a valid network view throws; items dropped earlier in the loop
                // stay in the world.
                if (dropView == null || !dropView.IsValid())
                    throw new InvalidOperationException("Tablet treasure lacks native publication proof; no automatic redrop is permitted.");
                // Re-serializes the dropped item's data and requires its digest to equal the one
                // frozen in the intent.
                string persistedDigest = TabletChestDigest(TabletChestPayload(drop.m_itemData));
                if (persistedDigest != published.Digest)
                    throw new InvalidOperationException("Tablet treasure native payload differs from its frozen intent; retained without redrop.");
                ZDO persisted = dropView.GetZDO();
                offer.Journal.Append("tablet-chest-item-published", new { v = 1, id = offer.Identity, index,
                    publicationHost = persisted.m_uid.UserID, publicationId = persisted.m_uid.ID,
                    expected = published.Digest, persisted = persistedDigest });
            }
            // Marks completion, then broadcasts so every inside member sees the chest as claimed.
            offer.Published = true;
            offer.Journal.Append("tablet-chest-completed", new { v = 1, id = offer.Identity, count = payloads.Count });
            BroadcastTabletChest(s, offer);
        }
        catch (Exception exception)
        {
            // Failures are logged only. A chest whose claim had started is still shown as claimed
            // everywhere.
            _log.LogError("Tablet treasure retained without retry, refund or replacement: " + exception);
            if (offer.Attempted) { offer.Art?.SetClaimed(true); BroadcastTabletChest(s, offer); }
        }
        return true;
    }

    /// <summary>
    /// Payload layout: one type byte (110) followed by the item's own Save output. Anything larger
    /// than the per-item bound throws.
    /// </summary>
    private static byte[] TabletChestPayload(ItemDrop.ItemData item)
    {
        ZPackage package = new();
        package.Write((byte)110);
        item.Save(package);
        byte[] bytes = package.GetArray();
        if (bytes.Length > MaximumTabletChestItemBytes)
            throw new InvalidOperationException("Tablet treasure item evidence exceeds its bounded journal record.");
        return bytes;
    }

    /// <summary>
    /// Lowercase hex SHA-256, so always 64 characters.
    /// </summary>
    private static string TabletChestDigest(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Client handler. It accepts state only when it matches the local visit, phase, stream
    /// generation, window hash, boss epoch and a valid slot anchor. The index must be within the
    /// local chest count.
    /// </summary>
    private bool TabletChestClientPacket(RiftWalkPacket packet)
    {
        if (packet.kind != "tablecheststate") return false;
        if (!SameEndlessVisit(packet) || !HasMarker || _phase != "inside" || _admissionPlan?.Request.Empowered == null
            || _endlessLocal == null || _endlessWindow == null || _tabletTreasureClientCount <= 0
            || packet.streamGeneration != _endlessGeneration || packet.streamHash != _endlessWindow.ContentHash
            || packet.streamBossEpoch != _endlessBossEpoch || packet.actor < 0 || packet.actor >= _tabletTreasureClientCount
            || !_endlessWindow.Rooms.Any(room => room.Id == packet.streamBoss)
            || !RiftWalkSpace.ValidAnchor(_slot, packet.lootPosition.x, packet.lootPosition.y,
                packet.lootPosition.z, packet.yaw))
            return true;
        // The room is rebuilt from the local seed, and the identity and placement selection are
        // recomputed locally. The chest position must fall inside that room's local scene.
        EndlessRiftStreamRoom room = EndlessRiftStreamPlanner.GetRoom(_endlessSeed, packet.streamBoss);
        if (!EmpoweredTabletChestRules.Eligible(room)
            || packet.text != EmpoweredTabletChestRules.Identity(_run, room.Id, packet.actor)
            || !EmpoweredTabletChestRules.Select(_endlessSeed, room.SpineOrdinal / 10, _tabletTreasureClientCount)
                .Any(placement => placement.RoomId == room.Id && placement.Index == packet.actor)
            || _endlessLocal.RoomScene(room.Id)?.ContainsPosition(packet.lootPosition) != true) return true;

        (long Room, int Index) key = (room.Id, packet.actor);
        // An existing entry only updates if identity, position (within about 0.03 units) and yaw
        // (within 0.01 degrees) all match. Claimed is combined with OR, so it can only change from
        // false to true.
        if (_tabletTreasureClient.TryGetValue(key, out TabletTreasureClientOffer existing))
        {
            if (existing.Identity != packet.text || (existing.Position - packet.lootPosition).sqrMagnitude > 0.001f
                || Mathf.Abs(Mathf.DeltaAngle(existing.Yaw, packet.yaw)) > 0.01f) return true;
            existing.Claimed |= packet.paid;
            existing.Art?.SetClaimed(existing.Claimed);
            return true;
        }
        // Once 1024 entries exist, new chests are ignored.
        if (_tabletTreasureClient.Count >= 1024) return true;
        _tabletTreasureClient.Add(key, new TabletTreasureClientOffer
        {
            Room = room.Id, Index = packet.actor, Identity = packet.text,
            Position = packet.lootPosition, Yaw = packet.yaw, Claimed = packet.paid
        });
        return true;
    }

    /// <summary>
    /// Client upkeep. A run change releases all client chests. The count is zero without an
    /// empowered plan, and entries for rooms that left the local stream are removed.
    /// </summary>
    private void TabletChestClientTick(int extraChests)
    {
        if (_tabletTreasureClientRun != _run) ReleaseTabletChests(worldClosed: false);
        _tabletTreasureClientRun = _run;
        _tabletTreasureClientCount = _admissionPlan?.Request.Empowered == null ? 0 : extraChests;
        Player player = Player.m_localPlayer;
        bool ready = player != null && !player.IsDead() && !player.IsTeleporting() && _phase == "inside"
            && HasMarker && _paidLocal && LocalReady && _endlessLocal != null && _tabletTreasureClientCount > 0;
        foreach ((long room, int index) in _tabletTreasureClient.Keys.ToArray())
        {
            TabletTreasureClientOffer offer = _tabletTreasureClient[(room, index)];
            if (_endlessLocal == null || !_endlessLocal.HasRoom(offer.Room))
            {
                if (offer.OwnsArt) offer.Art?.Dispose();
                _tabletTreasureClient.Remove((room, index));
                continue;
            }
            bool present = ready && _endlessLocal.RoomReady(offer.Room) && !_endlessLocal.RoomRetiring(offer.Room);
            // At most one piece of art is created per tick; the method returns right after, and
            // the next tick continues the scan.
            if (offer.Art == null && present)
            {
                // If the chest support is not ready yet, it is prepared and the tick stops there.
                if (!EmpoweredTabletChest.Ready)
                {
                    PrepareTabletChestSupport(_tabletTreasureClientCount);
                    return;
                }
                // On the host, the client entry borrows the host offer's art instead of creating a
                // second chest. OwnsArt stays false, so this code never hides or disposes it.
                if (ZNet.instance.IsServer() && _tabletTreasure.TryGetValue(_run, out TabletTreasureState treasure)
                    && treasure.Offers.TryGetValue((offer.Room, offer.Index), out TabletTreasureOffer local))
                    offer.Art = local.Art;
                else
                {
                    offer.Art = new EmpoweredTabletChest(offer.Position, offer.Yaw,
                        () => RequestTabletChest(_run, offer.Room, offer.Index));
                    offer.OwnsArt = true;
                }
                offer.Art?.SetClaimed(offer.Claimed);
                return;
            }
            else if (offer.OwnsArt)
                offer.Art?.SetVisible(present);
        }
    }

    /// <summary>
    /// Sends a claim only when the local player is alive, inside, admitted, ready and not busy in
    /// another UI or blocked by revival. The packet fields match what the host handler reads.
    /// </summary>
    private void RequestTabletChest(string run, long room, int index)
    {
        Player player = Player.m_localPlayer;
        if (run != _run || player == null || player.IsDead() || player.IsTeleporting() || _phase != "inside"
            || !HasMarker || !_paidLocal || !LocalReady || MenuInput.OtherUi || TreeWindow.IsOpen
            || RevivalPlayer.BlocksActions(player)) return;
        RiftWalkPacket packet = Local("tablechest");
        packet.streamBoss = room;
        packet.actor = index;
        packet.text = EmpoweredTabletChestRules.Identity(run, room, index);
        Request(packet);
    }

    /// <summary>
    /// Disposes all host chest art for the run and forgets its offers.
    /// </summary>
    private void ReleaseTabletChestHost(string run)
    {
        if (!_tabletTreasure.TryGetValue(run, out TabletTreasureState treasure)) return;
        foreach (TabletTreasureOffer offer in treasure.Offers.Values) offer.Art?.Dispose();
        _tabletTreasure.Remove(run);
    }

    /// <summary>
    /// Always clears client chests. Host state is released only when the world itself closes.
    /// </summary>
    private void ReleaseTabletChests(bool worldClosed)
    {
        foreach (TabletTreasureClientOffer offer in _tabletTreasureClient.Values)
            if (offer.OwnsArt) offer.Art?.Dispose();
        _tabletTreasureClient.Clear();
        _tabletTreasureClientRun = "";
        _tabletTreasureClientCount = 0;
        if (worldClosed)
            foreach (string run in _tabletTreasure.Keys.ToArray()) ReleaseTabletChestHost(run);
    }

    /// <summary>
    /// Multiplies the plan's XP rate by its boss XP rate for named actors; for example 1.2 × 1.5
    /// gives 1.8. Results that are not finite or below 1 are reported as failure.
    /// </summary>
    internal bool TryTabletExperienceMultiplier(ZDO actor, out float multiplier)
    {
        multiplier = 1f;
        if (!TryActorXpContext(actor, out bool survivor)) return false;
        RiftPlan plan = null;
        bool named = false;
        if (RiftLootBridge.TryProfile(actor, out RiftLootBridge.Profile profile))
        {
            plan = profile.Plan;
            named = profile.Actor.Named;
        }
        else if (RiftCarrierWing.OwnedChild(actor))
        {
            string run = actor.GetString("mellarel.beyond.rift.run", "");
            int slot = actor.GetInt("mellarel.beyond.rift.slot", -1);
            if (_sessions.TryGetValue(slot, out Session s) && s.Run == run && s.Paid
                && !s.Resetting && !s.Closing) plan = s.Plan;
            if (plan == null && run == _run && slot == _slot && _paidLocal && HasMarker) plan = _admissionPlan;
        }
        if (plan?.Request.Empowered == null) return false;
        multiplier = EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.XpRate)
            * (named ? EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.BossXpRate) : 1f);
        return float.IsFinite(multiplier) && multiplier >= 1f;
    }

    /// <summary>
    /// Gives a loot context only for a chest whose claim has started, with a matching active
    /// session containing the character as an arrived, eligible, ready member inside.
    /// </summary>
    internal bool TryTabletChestRewardContext(RiftPlan plan, string run, long room, int index, long character,
        out LootDrops.Context context, out int bossTier)
    {
        context = null;
        bossTier = 0;
        if (_disposed || ZNet.instance?.IsServer() != true || plan.Request.Empowered == null
            || !_tabletTreasure.TryGetValue(run, out TabletTreasureState treasure)
            || !treasure.Offers.TryGetValue((room, index), out TabletTreasureOffer offer)
            || !offer.Offered || offer.Skipped || !offer.Attempted
            || !EmpoweredTabletChestRules.Eligible(offer.Room)) return false;
        Session session = _sessions.Values.FirstOrDefault(s => s.Run == run && s.Paid && s.EverEntered
            && !s.Closing && !s.Resetting && s.Plan?.ContentHash == plan.ContentHash);
        if (session == null || !session.Members.Values.Any(member => member.Character == character
            && member.Arrived && member.Eligible && member.Ready && member.Phase == "inside")
            || !TryRewardBossTier(run, out bossTier)) return false;
        // The loot floor from rank and balance rule chooses the biome and loot level. EventId ties
        // the loot to this chest's identity.
        int floor = RiftTierProgression.LootFloor(plan.Request.Rank, plan.Request.BalanceRule);
        context = new LootDrops.Context
        {
            Source = "dungeon-chest",
            EventId = "tablet-chest:" + offer.Identity,
            Biome = FloorCatalog.Biome(floor),
            Level = FloorCatalog.LootLevel(floor),
            Pos = offer.Position,
            Quantity = EmpoweredTabletRewards.Multiplier(plan, EmpoweredTabletStat.Quantity),
            Rarity = EmpoweredTabletRewards.RarityBonus(plan, false),
            NoExtra = true,
            Corrupted = false
        };
        return true;
    }

    internal bool MenuEndless => _endlessLocal != null || (MenuPlan?.IsEndless ?? false) || _openingEndless;

    /// <summary>
    /// Chapter is the room ordinal divided by 10, floored at zero; for example ordinal 23 gives
    /// chapter 2.
    /// </summary>
    internal long EndlessChapter => Math.Max(0, EndlessRoomOrdinal) / 10;
    /// <summary>
    /// Ordinal is 0 when there is no local stream or the player stands outside it. Otherwise it is
    /// the spine ordinal of the room at or nearest the player.
    /// </summary>
    internal long EndlessRoomOrdinal
    {
        get
        {
            Player player = Player.m_localPlayer;
            return _endlessLocal == null || player == null
                || !_endlessLocal.ContainsPosition(player.transform.position) ? 0
                : EndlessRiftStreamPlanner.GetRoom(_endlessSeed,
                    _endlessLocal.RoomAtOrNearest(player.transform.position)).SpineOrdinal;
        }
    }

    /// <summary>
    /// On a server, returns the status of the first endless session in which the local UID is a
    /// member not "outside". Otherwise returns the locally stored status while the menu is in
    /// endless mode.
    /// </summary>
    internal string EndlessStatus
    {
        get
        {
            if (ZNet.instance?.IsServer() == true)
                foreach (Session value in _sessions.Values)
                    if (value.Endless != null && value.Members.TryGetValue(ZNet.GetUID(), out Member member)
                        && member.Phase != "outside") return value.Endless.Status;
            return MenuEndless ? _endlessStatus : "";
        }
    }

    internal string RequestEndlessOpen() => RequestOpen(1);

    /// <summary>
    /// Converts the slot's origin tuple into a Vector3.
    /// </summary>
    private static Vector3 SceneOrigin(int slot, RiftPlan plan)
    {
        (float x, float y, float z) = RiftWalkSpace.Origin(slot);
        return new(x, y, z);
    }
}
