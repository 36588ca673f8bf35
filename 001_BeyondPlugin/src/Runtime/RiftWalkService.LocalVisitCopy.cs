/*
 * Runs the Bloodmist modifier on both host and client, decides how boss-clear reward operations
 * are held or granted, and drives the local player's entry to and exit from a Rift visit. On the
 * host, ActivateBloodmist checks a guest's "bloodactivate" request against the session, journals
 * the activation and pushes a "bloodstate" packet to every member who is inside. On the client,
 * BloodmistClientPacket stores the latest revision and offers, BloodmistClientTick and
 * BloodmistMapOffers show them, and UseBloodmistOffer sends the request back through Local.
 * DeferClearCommerce, TryClearGrant and ClearGrantCheckpointed work as a chain for "rift:boss:"
 * rewards: hold the operation, build a grant, then report point and tier delivery to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Host handler for a guest's activation request; every failed check returns without a reply.
    /// Packets from an earlier stream generation, window hash or boss-selection epoch are dropped,
    /// as are unranked (Rank 0) or unpaid runs. The offer id must parse as a 32-digit "N" Guid.
    /// </summary>
    private void ActivateBloodmist(Session s, Member member, RiftWalkPacket packet, Vector3 position, bool alive)
    {
        if (s.Closing || s.Resetting || s.Plan == null || s.Plan.Request.Rank == 0 ||
            s.Endless?.Stream == null || !s.Paid || !alive || !member.Eligible ||
            member.Phase != "inside" || !member.Ready || packet.blocked || s.Bloodmist.Active ||
            s.Bloodmist.Closed || s.Bloodmist.EvidenceFailed ||
            _bloodmistPlacementFailed.Contains(s.Run) ||
            packet.streamGeneration != s.Endless.Generation ||
            packet.streamHash != s.Endless.Window?.ContentHash ||
            member.EndlessGeneration != s.Endless.Generation ||
            member.EndlessBossEpoch != GetEndlessBossSelectionEpoch(s) ||
            !Guid.TryParseExact(packet.text, "N", out _) ||
            !RiftBloodmistBridge.Ready)
        {
            return;
        }

        // The offer's room must be loaded and not retiring, and the reported position must lie
        // inside the host space within 4 metres of the offer.
        var offer = s.BloodmistOffers.Values.FirstOrDefault(o => o.id == packet.text);
        if (offer == null || !s.Endless.Stream.RoomReady(offer.room) ||
            s.Endless.Stream.RoomRetiring(offer.room) || !HostContains(s, position) ||
            Vector3.Distance(position, offer.position) > 4f)
        {
            return;
        }

        try
        {
            // Validate sits inside the try, so if it throws, control goes to the catch before any
            // Bloodmist state or journal entry is touched.
            RiftBloodmistRewards.Validate();
            // The journal append is passed as a callback; when Activate returns false nothing
            // below runs. The entry records fixed 1.3 health and 1.1 damage multipliers with the
            // atlas-derived extra health and bounty.
            if (!s.Bloodmist.Activate(() =>
                s.Journal.Append("bloodmist-activated", new
                {
                    version = 1, run = s.Run, slot = s.Slot, hash = s.Plan.ContentHash,
                    offer = offer.id, checkpoint = offer.checkpoint, room = offer.room, epoch = offer.epoch,
                    bossEpoch = GetEndlessBossSelectionEpoch(s), character = member.Character, peer = member.Peer,
                    health = 1.3, damage = 1.1,
                    extraHealth = RiftBloodmistRules.ExtraHealthFraction(s.Plan.Request.Atlas),
                    bounty = RiftBloodmistRules.BountyMultiplier(s.Plan.Request.Atlas), active = true
                })))
            {
                return;
            }
            RiftBloodmistBridge.Activate(s.Run, s.Slot, s.Plan.ContentHash, s.Plan.Request.Atlas);
            // Offers and placements for this run are dropped because an active Bloodmist shows no
            // offers. The revision bump orders this state after earlier ones, since clients reject
            // any lower revision.
            s.BloodmistOffers.Clear();
            _bloodmistPlacements.Remove(s.Run);
            s.BloodmistRevision++;
            s.Endless.NextState = 0;
            // Only members in the "inside" phase are sent the new state.
            foreach (var recipient in s.Members.Values)
            {
                if (recipient.Phase == "inside") Send(recipient.Peer, Bound(s, recipient, "bloodstate"));
            }
        }
        catch (Exception exception)
        {
            // The error is logged and only the requesting peer is notified; nothing is retried
            // here.
            _log.LogError("Bloodmist activation retained without a repeated or inferred event: " + exception);
            Notice(member.Peer, L.Wire("Bloodmist activation could not finish safely; exact evidence is retained. Existing rewards and escape remain available."));
        }
    }

    /// <summary>
    /// Returns true for every "bloodstate" packet, whether or not its state was applied. Stale
    /// revisions are refused; an equal revision is still accepted and reapplied.
    /// </summary>
    private bool BloodmistClientPacket(RiftWalkPacket packet)
    {
        if (packet.bloodmist == null || !SameEndlessVisit(packet) || !HasMarker ||
            _admissionPlan == null || !ValidBloodmistState(packet.bloodmist, packet.slot) ||
            packet.bloodmist.revision < _bloodmistClientRevision)
        {
            return packet.kind == "bloodstate";
        }
        // Arriving in a different run first tears down the previous run's client state without
        // closing the world.
        if (_bloodmistClientRun.Length > 0 && _bloodmistClientRun != _run) ReleaseBloodmistClient(false);
        _bloodmistClientRun = _run;
        _bloodmistClientRevision = packet.bloodmist.revision;
        bool becameActive = !_bloodmistClientActive && packet.bloodmist.active;
        // Active is latched: a later packet with active false cannot clear it. Only
        // ReleaseBloodmistClient resets it. While active, the offer list is emptied.
        _bloodmistClientActive |= packet.bloodmist.active;
        _bloodmistClientOffers = _bloodmistClientActive ? Array.Empty<RiftBloodmistOfferState>() : packet.bloodmist.offers;
        // The bridge is activated again on every accepted packet while active, not only on the
        // transition.
        if (_bloodmistClientActive && RiftBloodmistBridge.Ready)
            RiftBloodmistBridge.Activate(_run, _slot, _hash, _admissionPlan.Request.Atlas);
        // The announcement is raised only on the inactive-to-active change and is consumed by
        // BloodmistClientTick.
        if (becameActive) _bloodmistAnnounce = true;
        return packet.kind == "bloodstate";
    }

    /// <summary>
    /// Client presentation update. Outside scope, while dead or teleporting, or for a different
    /// run, the presentation is ticked as hidden and the map mist is cleared.
    /// </summary>
    private void BloodmistClientTick(Player player)
    {
        if (!MapScoped || _phase != "inside" || player.IsDead() || player.IsTeleporting() ||
            _bloodmistClientRun != _run)
        {
            _bloodmistPresentation?.Tick(player.transform.position, false);
            _riftMap?.SetBloodmist(false, null);
            return;
        }
        if (_bloodmistAnnounce && _bloodmistClientActive)
        {
            BloodmistMessage(L.Text("Bloodmist awakened\nThe Rift is shrouded until it closes."));
            _bloodmistAnnounce = false;
        }
        // Created once and reused until ReleaseBloodmistClient disposes it. The hint text reads
        // the atlas from the admission plan at creation time.
        _bloodmistPresentation ??= new RiftBloodmistPresentation(_log)
        {
            InteractOffer = UseBloodmistOffer,
            ActivationHint = BloodmistHealthText(_admissionPlan.Request.Atlas) +
                " more enemy health, 10% more damage.\n+50% more XP (x1.5). Extra named mist rewards.\nLasts until this Rift closes."
        };
        // The visual list is a field that is refilled from scratch, keeping only offers whose room
        // is loaded locally and not retiring.
        _bloodmistVisualOffers.Clear();
        foreach (var offer in _bloodmistClientOffers)
        {
            if (_endlessLocal?.RoomReady(offer.room) != true ||
                _endlessLocal.RoomRetiring(offer.room))
            {
                continue;
            }
            _bloodmistVisualOffers.Add(new RiftBloodmistVisualOffer(
                offer.id, offer.room, offer.position, offer.yaw));
        }
        _bloodmistPresentation.SyncOffers(_bloodmistVisualOffers);
        _bloodmistPresentation.SetActive(_bloodmistClientActive);
        _bloodmistPresentation.Tick(player.transform.position, true);
    }

    /// <summary>
    /// Interaction callback from the presentation. It sends only when the nearest offer within 4
    /// metres is the one named, Bloodmist is not yet active and no other UI is open; the host
    /// repeats the 4-metre check.
    /// </summary>
    private void UseBloodmistOffer(string identity)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || !MapScoped ||
            _phase != "inside" || _bloodmistClientActive || MenuInput.OtherUi ||
            PassiveTree.UI.TreeWindow.IsOpen || _bloodmistPresentation == null ||
            !_bloodmistPresentation.TryNearest(player.transform.position, out var current,
                out _, 4f) ||
            current != identity)
        {
            return;
        }
        if (!RiftBloodmistBridge.Ready)
        {
            BloodmistMessage(L.Format("Bloodmist is unavailable: {0}",
                L.Resolve(RiftBloodmistBridge.UnavailableReason)));
            return;
        }
        // "bloodactivate" is one of the kinds Local marks blocked while a menu or the tree window
        // is open, and the host ignores blocked packets.
        var packet = Local("bloodactivate");
        packet.text = identity;
        Request(packet);
    }

    /// <summary>
    /// Applies the same room filter as the tick. The returned list is a shared field that is
    /// cleared on the next call, so callers must not hold it.
    /// </summary>
    private IReadOnlyList<Vector3> BloodmistMapOffers()
    {
        _bloodmistMapOffers.Clear();
        foreach (var offer in _bloodmistClientOffers)
        {
            if (_endlessLocal?.RoomReady(offer.room) != true || _endlessLocal.RoomRetiring(offer.room)) continue;
            _bloodmistMapOffers.Add(offer.position);
        }
        return _bloodmistMapOffers;
    }

    /// <summary>
    /// Combined extra health as a percent with at most one decimal. With an extra fraction of 0:
    /// (1.3×1−1)×100 = "30%". With 0.2: 1.3×1.2 = 1.56, giving "56%".
    /// </summary>
    private static string BloodmistHealthText(AtlasSnapshot atlas) =>
        ((1.3 *
          (1 + RiftBloodmistRules.ExtraHealthFraction(atlas)) - 1) * 100)
            .ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Host teardown for a session: closes the state, drops offers, removes the run from both the
    /// placement map and the failed-placement set, then closes the bridge for that run.
    /// </summary>
    private void CloseBloodmist(Session session)
    {
        session.Bloodmist.Close();
        session.BloodmistOffers.Clear();
        _bloodmistPlacements.Remove(session.Run);
        _bloodmistPlacementFailed.Remove(session.Run);
        RiftBloodmistBridge.Close(session.Run);
    }

    /// <summary>
    /// On a listen-server host the bridge is left open unless the world closed, because the host
    /// session closes it through CloseBloodmist. A revision of −1 lets the next packet's revision
    /// be accepted.
    /// </summary>
    private void ReleaseBloodmistClient(bool worldClosed)
    {
        _bloodmistPresentation?.Dispose();
        _bloodmistPresentation = null;
        _riftMap?.SetBloodmist(false, null);
        if (worldClosed || ZNet.instance?.IsServer() != true)
            RiftBloodmistBridge.Close(_bloodmistClientRun);
        _bloodmistClientRun = "";
        _bloodmistClientRevision = -1;
        _bloodmistClientActive = _bloodmistAnnounce = false;
        _bloodmistClientOffers = Array.Empty<RiftBloodmistOfferState>();
    }

    internal bool AuthorizedTeleport { get; private set; }
    /// <summary>
    /// Returns true to hold a reward and false to let it proceed; non-boss rewards always proceed.
    /// A source "rift:boss:abc" looks up event "abc". A reward is held while the outcome store is
    /// unhealthy, the event is missing, the schema is not 3 or 4, delivery time has not arrived, or
    /// world or run differ.
    /// </summary>
    internal bool DeferClearCommerce(CommerceOperation op)
    {
        if (op.kind != "reward" || !op.source.StartsWith("rift:boss:", StringComparison.Ordinal)) return false;
        if (_outcomes?.Healthy != true ||
            !_outcomes.TryGetEvent(op.source["rift:boss:".Length..], out var outcome) ||
            outcome.schema != 3 && outcome.schema != 4 ||
            !RiftClearDeliveryRules.Ready(Now, outcome.DeliveryAfter) ||
            outcome.world != op.world || outcome.run != op.run) return true;
        // The share's numeric character is compared as an invariant-culture string with the
        // operation's character text.
        var share = outcome.shares.FirstOrDefault(candidate =>
            candidate.character.ToString(CultureInfo.InvariantCulture) == op.character);
        if (share == null || share.transaction != op.id || share.coins != op.amount ||
            share.epoch != op.epoch) return true;
        // Also held when no recipient exists, or when a point or tier still owed to this character
        // cannot be delivered yet; tier is checked only for tier survivors.
        var recipient = _outcomes.RecipientFor(outcome, share.character);
        return recipient == null ||
            !recipient.pointDone && outcome.GrantsPoint &&
            !_outcomes.CanDeliver(outcome, share.character, false) ||
            !recipient.tierDone && outcome.GrantsTier &&
            outcome.tierSurvivors.Contains(share.character) &&
            !_outcomes.CanDeliver(outcome, share.character, true);
    }
    /// <summary>
    /// Stricter than DeferClearCommerce: it also needs a checkpoint point and a survivor entry for
    /// the parsed character. On any mismatch it returns false with a null grant.
    /// </summary>
    internal bool TryClearGrant(CommerceOperation op, out RiftClearGrant grant)
    {
        grant = null;
        if (_outcomes?.Healthy != true || op.kind != "reward" || !op.source.StartsWith("rift:boss:", StringComparison.Ordinal) ||
            !_outcomes.TryGetEvent(op.source["rift:boss:".Length..], out var outcome) ||
            outcome.schema != 3 && outcome.schema != 4 || !outcome.checkpointPoint ||
            !RiftClearDeliveryRules.Ready(Now, outcome.DeliveryAfter) ||
            !long.TryParse(op.character, NumberStyles.Integer, CultureInfo.InvariantCulture, out var character) ||
            !outcome.survivors.Contains(character)) return false;
        var share = outcome.shares.FirstOrDefault(candidate => candidate.character == character);
        if (share == null || share.transaction != op.id || share.coins != op.amount ||
            share.epoch != op.epoch) return false;
        var result = new RiftClearGrant
        {
            world = outcome.world,
            character = character,
            run = outcome.run,
            hash = outcome.hash,
            eventId = outcome.eventId,
            checkpoint = outcome.bossOrdinal,
            transaction = share.transaction,
            epoch = share.epoch,
            coins = share.coins,
            point = outcome.GrantsPoint,
            tier = outcome.GrantsTier && outcome.tierSurvivors.Contains(character),
            rewardRule = outcome.rewardRule,
            rewardTier = outcome.rewardTier
        };
        // Source tier is carried only when this character receives a tier, otherwise it is 0.
        result.sourceTier = result.tier ? outcome.sourceTier : 0;
        var recipient = _outcomes.RecipientFor(outcome, character);
        if (recipient == null) return false;
        // The store generation and the recipient's sequences are copied so the host can match the
        // later "pointdone" or "tierdone" reports. Matches is the final gate against the
        // operation.
        result.generation = _outcomes.Generation;
        result.pointSequence = recipient.pointSequence;
        result.tierSequence = recipient.tierSequence;
        if (!result.Matches(op)) return false;
        grant = result;
        return true;
    }
    /// <summary>
    /// Sends one report per granted part; a grant with both point and tier produces two requests.
    /// </summary>
    internal void ClearGrantCheckpointed(RiftClearGrant grant)
    {
        if (grant.point)
        {
            Request(new RiftWalkPacket
            {
                kind = "pointdone", world = grant.world, run = grant.run, hash = grant.hash,
                character = grant.character, pointEvent = grant.eventId, streamBoss = grant.checkpoint,
                rewardGeneration = grant.generation, rewardSequence = grant.pointSequence,
                rewardRule = grant.rewardRule, rewardTier = grant.rewardTier
            });
        }
        if (grant.tier)
        {
            Request(new RiftWalkPacket
            {
                kind = "tierdone", world = grant.world, run = grant.run, hash = grant.hash,
                character = grant.character, tierEvent = grant.eventId, streamBoss = grant.checkpoint,
                rank = grant.sourceTier, rewardGeneration = grant.generation, rewardSequence = grant.tierSequence
            });
        }
    }

    /// <summary>
    /// Restores the local player at most once per boss index for a given run and character.
    /// </summary>
    private void TryRestoreAtTrader(Player player, long boss)
    {
        if (player == null || player != Player.m_localPlayer || player.IsDead() ||
            RevivalPlayer.Holding || player.IsTeleporting() || _phase != "inside" || !Inside) return;
        // Example: after boss 2 is restored, another call for boss 2 returns here, while boss 3
        // continues.
        if (_restoredTraderRun == _run && _restoredTraderCharacter == player.GetPlayerID() &&
            boss <= _restoredTraderBoss) return;
        if (!RiftVisitMarker.TryRead(player, out var marker, out _) || marker.Run != _run) return;
        // A new run or character resets tracking to long.MinValue so that any boss index passes.
        if (_restoredTraderRun != _run || _restoredTraderCharacter != player.GetPlayerID())
        {
            _restoredTraderRun = _run;
            _restoredTraderCharacter = player.GetPlayerID();
            _restoredTraderBoss = long.MinValue;
        }
        if (boss <= _restoredTraderBoss) return;
        // When deferred, the same call is queued with the same arguments. The boss is recorded
        // only after this, so the retry is not rejected as already done.
        if (ServerCharacterOperations.Defer(player, "rift-boss-restoration", () => TryRestoreAtTrader(player, boss))) return;
        _restoredTraderBoss = boss;
        SurvivorRestoration.Apply(player);
        BeyondEquipmentRepair.TryRepair(player, "Rift boss trader portal opened", true);
    }

    internal bool HasMarker => RiftVisitMarker.Has(Player.m_localPlayer);
    /// <summary>
    /// True while a quest recovery, marker, phase, pending plan or (on the host) the local peer's
    /// own session is in progress.
    /// </summary>
    internal bool BusyLocal => _questRecoveryEntry != null || HasMarker || _phase.Length > 0 ||
        _pendingPlan != null || (ZNet.instance?.IsServer() == true && BusyPeer(ZNet.GetUID()));
    /// <summary>
    /// Tests the local player's world position against the Rift space bounds.
    /// </summary>
    internal bool Inside => Player.m_localPlayer != null &&
        RiftWalkSpace.Contains(Player.m_localPlayer.transform.position.x,
            Player.m_localPlayer.transform.position.y, Player.m_localPlayer.transform.position.z);
    internal bool IsConfined(Player player) => player == Player.m_localPlayer && HasMarker && Inside;
    /// <summary>
    /// Only the local player has a return point: the Origin stored in a readable marker.
    /// </summary>
    internal bool TryReturnPoint(Player player, out Vector3 position)
    {
        position = default;
        if (player != Player.m_localPlayer) return false;
        var marker = ReadMarker();
        if (marker == null) return false;
        position = marker.Origin;
        return true;
    }

    /// <summary>
    /// Reparses only when the player or the raw custom-data string changes. On failure, _marker is
    /// null and _markerReason holds the reason, which Exit returns.
    /// </summary>
    private RiftVisitMarker.Record ReadMarker()
    {
        var player = Player.m_localPlayer;
        string raw = null;
        if (player != null && ZNet.instance != null &&
            player.m_customData.TryGetValue(RiftVisitMarker.Key, out var value))
        {
            raw = value;
        }
        if (player == _markerOwner && raw == _markerRaw) return _marker;
        _markerOwner = player;
        _markerRaw = raw;
        _marker = RiftVisitMarker.TryRead(player, out var parsed, out _markerReason) ? parsed : null;
        return _marker;
    }

    /// <summary>
    /// Picks the first gate in the dictionary's enumeration order that matches the slot (any slot
    /// when −1), has not expired and lies within 6 metres. Returns user text, or "" when silent.
    /// </summary>
    internal string Enter(int slot = -1, bool silent = false)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting())
        {
            if (CurrentQuestPreview > 0)
                return L.Wire("Use the quest entrance while alive on outdoor ground.");
            return L.Wire("Use the Rift entrance while alive on outdoor ground.");
        }
        Gate best = null;
        foreach (var candidate in _gates)
        {
            if (slot >= 0 && candidate.Key != slot || Now >= candidate.Value.Expires) continue;
            if (Vector3.Distance(player.transform.position, candidate.Value.Packet.origin) > 6f) continue;
            best = candidate.Value;
            break;
        }
        if (best == null)
        {
            if (CurrentQuestPreview > 0)
                return L.Wire("No open quest entrance is within 6 metres.");
            return L.Wire("No open Rift entrance is within6 metres. Slots are1–4 in the console.");
        }
        var packet = best.Packet;
        // Reads as HasMarker || (phase set && (other run || phase not "prepared")), so a
        // "prepared" phase for the same run may still enter.
        if (HasMarker || _phase.Length > 0 && (_run != packet.run || _phase != "prepared"))
        {
            if (packet.questPreview > 0)
                return L.Wire("Finish your current preparation, visit or return before joining this quest.");
            return L.Wire("Finish your current Rift preparation, visit or return first.");
        }
        if (packet.questPreview > 0)
        {
            // Records the quest run being joined and sets _hudNext to 0.
            _questJoiningRun = packet.run;
            _hudNext = 0;
        }
        Request(new RiftWalkPacket { kind = "enter", slot = packet.slot, run = packet.run, hash = packet.hash });
        return silent ? "" : packet.questPreview > 0
            ? L.Wire("Joining the quest…")
            : L.Wire("Joining the Astral Rift…");
    }

    /// <summary>
    /// Returns user text. Downed players are refused first. Hub phases send "exit" and move to
    /// "return" when a marker exists, otherwise to "hubreturn".
    /// </summary>
    internal string Exit()
    {
        if (Player.m_localPlayer != null && RevivalPlayer.BlocksActions(Player.m_localPlayer))
            return L.Wire("You are downed. Wait for a teammate, checkpoint completion or the death timer.");
        if (_phase is "hubrequest" or "hub" or "hubreturn" or "hubcancel")
        {
            Request(Local("exit"));
            _phase = HasMarker ? "return" : "hubreturn";
            _nextClient = 0;
            return L.Wire("Returning through your saved visit chain to the first outdoor entry point. This attempt cannot be reentered.");
        }
        if (!HasMarker)
        {
            // Without a marker, a 32-character run that the client accepts for hub retry is
            // aborted and moves to "hubcancel". Otherwise an opener run of that length is
            // cancelled; an "opening" phase waits for the host.
            if (_run.Length == 32 && BeyondPlugin.Instance?.Runtime?.Client?.HubRiftRetry(_run, _paymentPlanOrigin) == true)
            {
                Request(Local("travelabort"));
                _phase = "hubcancel";
                return L.Wire("Cancelling this unentered departure and safely restoring its source refuge visit.");
            }
            if (_phase.Length > 0)
            {
                if (_openerRun.Length == 32) return Cancel();
                if (_phase is "opening") return L.Wire("Waiting for the host to acknowledge this opening before it can be safely cancelled.");
                var quest = CurrentQuestPreview > 0;
                Request(Local("cancel"));
                ReleaseClient(false);
                return quest
                    ? L.Wire("Cancelled unentered guest quest support; no items, points or bank funds changed.")
                    : L.Wire("Cancelled unentered guest Rift support; no items, points or bank funds changed.");
            }
            return CurrentQuestPreview > 0 ? L.Wire("No quest visit is active.") : L.Wire("No Astral Rift visit is active.");
        }
        // With a marker, run and slot come from the marker. The phase becomes "return" even when
        // no token exists to send "exit".
        var marker = ReadMarker();
        if (marker == null) return _markerReason;
        _run = marker.Run;
        _slot = marker.Slot;
        _phase = "return";
        _nextClient = 0;
        if (_token.Length > 0) Request(Local("exit"));
        return marker.QuestPreview > 0
            ? L.Wire("Returning to your saved outdoor entry position. Quest belongings are preserved.")
            : L.Wire("Returning to this character's saved outdoor entry position. Dropped gear is retained; other loose items are cleared when the Rift empties.");
    }

    /// <summary>
    /// Only acts with a marker. "died" is sent only when a token is held, but the phase moves to
    /// "return" in either case.
    /// </summary>
    internal void Died()
    {
        if (!HasMarker) return;
        if (_token.Length > 0) Request(Local("died"));
        _phase = "return";
        _nextClient = 0;
    }
    /// <summary>
    /// Builds a packet from the current visit fields. Without a local scene, the chapter is 0 and
    /// endless is false. Blocked is set only for the listed interaction kinds while a menu or the
    /// tree window is open.
    /// </summary>
    private RiftWalkPacket Local(string kind) => FillEndlessClient(new RiftWalkPacket
    {
        kind = kind, run = _run, token = _token, hash = _hash, slot = _slot, participant = _participant,
        chapter = _localScene?.Plan.EndlessChapter ?? 0,
        endless = _localScene?.Plan.IsEndless == true,
        blocked = kind is "ready" or "trader" or "questescape" or "endready" or "endtrader" or "shrineuse" or "bloodactivate" &&
            ((MenuInput.OtherUi) || PassiveTree.UI.TreeWindow.IsOpen)
    });
    /// <summary>
    /// A packet is for this client only if run, token, hash and slot match and its character is the
    /// local player's id. With no local player it never matches.
    /// </summary>
    private bool Matches(RiftWalkPacket p) => p.run == _run && p.token == _token && p.hash == _hash &&
        p.slot == _slot && Player.m_localPlayer?.GetPlayerID() == p.character;
}
