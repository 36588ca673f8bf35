/*
 * Keeps one character's prophecy progress cached in memory, parsed from a serialized document in
 * the player's custom data, and routes every read, change and save of it through one path. Get
 * parses the stored text and caches it per player and raw string. Assign writes a new serialized
 * state back into custom data and marks a checkpoint as needed. Save persists it through the bank
 * character checkpoint and records which pending packets and companion entries are now known to be
 * saved. Entry points such as AcceptEvent, Select, BuyLens, Flush and Tick follow Get, then
 * Assign, then Save, and stop while a claim or gift is in flight or another subsystem blocks
 * checkpoints. Errors are caught at those entry points and surfaced through Status as a fault or a
 * timed notice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ProphecyPacket = Beyond.Core.ProphecyPacket;
namespace Beyond.Plugin.Integration
{
    internal static class ProphecyService
    {
        /// <summary>
        /// Custom-data entry holding the serialized progress document; Get compares its exact text
        /// with the cached copy to detect outside changes.
        /// </summary>
        internal const string Key = "mellarel.beyond.prophecies.v1";
        /// <summary>
        /// Custom-data entry read alongside the claim-intent file; a value of "done:" plus the
        /// intent id marks that intent as finished.
        /// </summary>
        private const string ClaimKey = "mellarel.beyond.prophecy.claim.v1";
        /// <summary>
        /// Every cached field below is valid only while this equals the player passed in; switching
        /// players forces a reparse.
        /// </summary>
        private static Player _owner;
        /// <summary>
        /// Exact text last read or written for Key; null when the character has no stored progress.
        /// </summary>
        private static string _raw;
        private static ProphecyProgress _progress;
        /// <summary>
        /// Parsed JSON of the stored document; its "schema" value decides whether migration and
        /// evidence preservation apply, and null counts as the current schema.
        /// </summary>
        private static JObject _document;
        /// <summary>
        /// Set by Assign and cleared by Save or by a native save whose text and companions match
        /// the current state; while set, Get refuses to reparse changed text.
        /// </summary>
        private static bool _checkpointRequired;
        /// <summary>
        /// While true, events, mutations and resets are refused, and inventory checks report
        /// blocked.
        /// </summary>
        private static bool _claimInFlight;
        /// <summary>
        /// Pending packets from the last snapshot known to be saved, keyed by packet id;
        /// PacketWasSaved compares live packets against these.
        /// </summary>
        private static readonly Dictionary<string, ProphecyPacket> SavedPackets =
            new Dictionary<string, ProphecyPacket>(StringComparer.Ordinal);
        private static readonly ProphecyGiftCheckpoint GiftCheckpoint = new ProphecyGiftCheckpoint();
        /// <summary>
        /// Custom-data keys captured together with Key in each snapshot; order matters because
        /// saved and live values are compared index by index.
        /// </summary>
        private static readonly string[] SnapshotCompanions =
        {
            "mellarel.beyond.prophecy.gift.v1",
            "mellarel.beyond.prophecy.claim.v1",
            "mellarel.beyond.prophecy.discard.v1"
        };
        /// <summary>
        /// Companion values at the last saved snapshot, aligned with SnapshotCompanions; an empty
        /// array means nothing was recorded, so SavedCompanionsMatch fails.
        /// </summary>
        private static string[] _savedCompanions = Array.Empty<string>();
        private static string _notice = "";
        private static string _fault = "";
        /// <summary>
        /// Unscaled time at which the notice stops showing; an empty fault always takes priority.
        /// </summary>
        private static float _noticeUntil;

        /// <summary>
        /// True only when this player's cache has no unsaved change and no claim in flight, and
        /// server character operations are either locally authoritative or ready.
        /// </summary>
        internal static bool RetirementCheckpointed(Player player)
        {
            return _owner == player && !_checkpointRequired && !_claimInFlight
                && (ServerCharacterOperations.LocalAuthority(player)
                    || ServerCharacterOperations.Ready(player));
        }

        internal static bool PendingCheckpointFor(Player player)
        {
            return _owner == player && _checkpointRequired;
        }

        /// <summary>
        /// Precedence: a fault always wins; with the XP bridge unavailable a fixed message shows;
        /// otherwise a live notice, then gift delivery status, then the bridge's own pending
        /// status.
        /// </summary>
        internal static string Status => _fault.Length != 0 ? _fault
            : ProphecyXpBridge.Ready
                ? Time.unscaledTime < _noticeUntil ? _notice
                : ProphecyGiftDelivery.Status.Length == 0
                    ? ProphecyXpBridge.PendingStatus : ProphecyGiftDelivery.Status
                : "Prophecy progress is unavailable with this mod setup.";

        /// <summary>
        /// Returns the same cached object while the owner and raw text are unchanged, so callers
        /// can use reference identity to detect changes; otherwise reparses and resets the cache.
        /// </summary>
        internal static ProphecyProgress Get(Player player)
        {
            // A missing entry leaves raw null, which yields a fresh progress object and a null
            // document.
            player.m_customData.TryGetValue(Key, out string raw);
            if (_owner == player && _progress != null && _raw == raw)
            {
                ObserveNativeSaves(player);
                return _progress;
            }
            // Refusing here keeps the unsaved in-memory state from being replaced by text that
            // changed underneath it.
            if (_owner == player && _checkpointRequired)
                throw new InvalidDataException(
                    "Prophecy character changed before its checkpoint; exact evidence retained.");
            JObject document = null;
            ProphecyProgress value = raw == null ? ProphecyProgress.Create()
                : ProphecyStateCodec.Read(raw, out document);
            // For schema 3, a gift entry of "done:abc" while "abc" is still pending means the
            // native delivery finished but the document never recorded it, so a receipt is
            // requested and the load is refused.
            if (document is not null && document.Value<int>("schema") == 3
                && player.m_customData.TryGetValue(
                    "mellarel.beyond.prophecy.gift.v1", out string delivery)
                && delivery.StartsWith("done:", StringComparison.Ordinal))
            {
                JArray pending = document["pending"] as JArray;
                if (pending != null && pending.OfType<JObject>().Any(
                    packet => packet.Value<string>("id") == delivery.Substring(5)))
                {
                    ProphecyDiscardRecovery.RequestGiftReceipt(player);
                    throw new InvalidDataException(
                        "Native gift receipt conflicts with the original pending packet; original prophecy data retained.");
                }
            }
            // Delivery state and checkpoint timing are dropped only on a change of player; a
            // reparse for the same player keeps them.
            if (_owner != player) ProphecyGiftDelivery.Dispose();
            if (_owner != player) GiftCheckpoint.Reset();
            _owner = player;
            _raw = raw;
            _progress = value;
            _document = document;
            _checkpointRequired = false;
            _claimInFlight = false;
            _fault = "";
            // Freshly loaded text came from storage, so it is recorded as the saved snapshot
            // before any change.
            RememberSavedSnapshot(player, value, ReadCompanions(player));
            ObserveNativeSaves(player);
            return value;
        }

        private static void ObserveNativeSaves(Player player)
        {
            // Registration happens once per player and key; later calls return here.
            if (NativeCharacterSaveObserver.ObservingSnapshots(player, Key))
                return;
            NativeCharacterSaveObserver.ObserveSnapshots(
                player, Key, SnapshotCompanions, (savedRaw, companions) =>
                {
                    // Ignores saves reported for a player whose cache has already been replaced.
                    if (!ReferenceEquals(_owner, player))
                        return;
                    ProphecyProgress saved = ProphecyStateCodec.Read(savedRaw, out _);
                    RememberSavedSnapshot(player, saved, companions);
                    // The flag clears only when exactly the current text and companions were
                    // saved; any Assign after that save changes _raw and keeps it set.
                    if (_raw == savedRaw && SavedCompanionsMatch(player))
                        _checkpointRequired = false;
                });
        }

        private static string[] ReadCompanions(Player player)
        {
            // Entries absent from custom data stay null in the returned array.
            string[] values = new string[SnapshotCompanions.Length];
            for (int index = 0; index < SnapshotCompanions.Length; index++)
            {
                if (player.m_customData.TryGetValue(
                    SnapshotCompanions[index], out string value))
                {
                    values[index] = value;
                }
            }
            return values;
        }

        private static bool SavedCompanionsMatch(Player player)
        {
            if (_savedCompanions.Length != SnapshotCompanions.Length)
                return false;
            for (int index = 0; index < SnapshotCompanions.Length; index++)
            {
                // TryGetValue leaves actual null for a missing key, so a missing entry matches a
                // recorded null.
                player.m_customData.TryGetValue(
                    SnapshotCompanions[index], out string actual);
                if (_savedCompanions[index] != actual)
                    return false;
            }
            return true;
        }

        private static void RememberSavedSnapshot(Player player, ProphecyProgress saved,
            string[] companions)
        {
            if (!ReferenceEquals(_owner, player))
                return;
            // Add throws if the snapshot holds two packets with the same id.
            SavedPackets.Clear();
            foreach (ProphecyPacket packet in saved.Pending)
                SavedPackets.Add(packet.PacketId, packet);
            // Cloned so later writes to the caller's array cannot alter the recorded snapshot.
            _savedCompanions = (string[])companions.Clone();
        }

        private static bool PacketWasSaved(ProphecyPacket packet)
        {
            // A packet counts as saved only if every field, including the payload sequence, equals
            // the saved copy; a changed charge count with the same id counts as unsaved.
            return SavedPackets.TryGetValue(packet.PacketId, out ProphecyPacket original)
                && packet.EventId == original.EventId && packet.Slot == original.Slot
                && packet.RewardId == original.RewardId && packet.LensId == original.LensId
                && packet.Floor == original.Floor && packet.RewardTier == original.RewardTier
                && packet.Charges == original.Charges && packet.Payloads.SequenceEqual(original.Payloads);
        }

        /// <summary>
        /// Returns the serialized reset state without storing it; this only succeeds for the local
        /// player with no claims, pending packets or faults, and with the current schema or no
        /// document.
        /// </summary>
        internal static string PrepareReset(Player player)
        {
            if (player != Player.m_localPlayer || player.GetPlayerID() == 0L
                || (_owner == player && _claimInFlight) || InventoryBlocked(player))
                throw new InvalidOperationException(
                    "Finish saving prophecy progress before resetting Beyond.");
            ProphecyProgress progress = Get(player);
            if (_fault.Length != 0 || progress.Pending.Count != 0
                || ProphecyGiftDelivery.ResetBlocked(player, progress))
                throw new InvalidOperationException(
                    "Let prophecy gifts finish arriving before resetting Beyond.");
            // A null document means nothing was stored yet, so a new character passes this check.
            if (_document != null && _document.Value<int>("schema") != 4)
                throw new InvalidOperationException(
                    "Let prophecy progress finish saving before resetting Beyond.");
            return ProphecyStateCodec.Write(progress.WithReset(), _document);
        }

        /// <summary>
        /// Reason is overwritten before each check, so an early return reports the step that
        /// failed; Get is called only to surface parse or conflict errors.
        /// </summary>
        internal static bool CanOpen(out string reason)
        {
            reason = "Speak to the Threadseer after arriving at the trader island.";
            Player player = Player.m_localPlayer;
            if (player == null
                || BeyondPlugin.Instance?.Runtime?.Client?.HubProphecyAccess != true)
                return false;
            reason = "Close the other window first.";
            if (MenuInput.OtherUi || Valheiman.Api.Progression.TreeOpen)
                return false;
            try
            {
                Get(player);
            }
            catch (Exception error)
            {
                reason = ProphecyFeedback.Report(error,
                    "Prophecies couldn't open. Your saved progress is safe.");
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Returns an empty string when the reward is available. The tier passed is highest plus
        /// one, clamped to 1..20: highest 0 gives 1 and highest 25 gives 20.
        /// </summary>
        internal static string RewardUnavailable(string rewardId)
        {
            Player player = Player.m_localPlayer;
            return player == null ? "Wait for your character."
                : ProphecyRewards.Unavailable(player, rewardId,
                    Math.Max(1, Math.Min(20,
                        CharacterSave.Get(player).highest + 1)));
        }

        /// <summary>
        /// Requires a settled local player and scene, usable server character operations, and every
        /// other subsystem's pending operation finished.
        /// </summary>
        private static bool CanCheckpoint(Player player)
        {
            if (player != Player.m_localPlayer || player.GetPlayerID() == 0L
                || Game.instance == null || ZNet.instance == null
                || player.IsTeleporting() || player.InCutscene())
                return false;
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return false;
            // Claims and gifts in flight make InventoryBlocked true by themselves, so the
            // inventory check is skipped then to let their own Save go through.
            return (_claimInFlight || ProphecyGiftDelivery.InFlight
                    || !InventoryBlocked(player)) && CharacterSave.Checkpointed
                && !BankIntentFile.Blocked(player) && !CommerceOwner.Blocked(player)
                && !Pov6IslandTransactions.Blocked(player) && !AtlasCharacterSave.CheckpointRequired
                && !AtlasRespecIntent.Blocked(player);
        }

        /// <summary>
        /// Optimistic check: expected must be the exact object Get returns now, otherwise another
        /// change landed between read and write.
        /// </summary>
        private static void Assign(Player player, ProphecyProgress expected, ProphecyProgress next)
        {
            if (!ReferenceEquals(Get(player), expected))
                throw new InvalidOperationException(
                    "Prophecy selection changed; reload the current view.");
            // A missing document is treated as schema 4; schemas 1 to 3 are rewritten even when
            // next equals expected, which is how Flush and Mutate force migration.
            int schema = _document?.Value<int>("schema") ?? 4;
            bool migrationCandidate = schema == 1 || schema == 2 || schema == 3;
            if (ReferenceEquals(expected, next) && !migrationCandidate) return;
            string serialized = ProphecyStateCodec.Write(next, _document, out JObject document);
            // Before an older schema is overwritten, its raw text is preserved under the
            // character's data path with a label for the source schema.
            if (migrationCandidate && _raw != null)
            {
                string evidencePath = BeyondDataPaths.Character(player.GetPlayerID());
                string oldRaw = _raw;
                string source = schema == 2 ? "schema-v2" : schema == 1 ? "schema-v1" : "schema-v3";
                ProphecyCatalogueEvidence.Preserve(evidencePath, oldRaw, source);
            }
            _progress = next;
            // Storing the serialized text as _raw makes the next Get return next from the cache
            // instead of reparsing.
            _raw = serialized;
            _document = document;
            // This only changes in-memory custom data; Save performs the checkpoint.
            player.m_customData[Key] = serialized;
            _checkpointRequired = true;
        }

        /// <summary>
        /// Does nothing unless Assign left a checkpoint pending, and throws when checkpointing is
        /// currently blocked.
        /// </summary>
        private static void Save(Player player, bool observeGiftPacket = false)
        {
            if (!_checkpointRequired) return;
            if (!CanCheckpoint(player))
                throw new InvalidOperationException(
                    "Finish the pending character or coin operation before saving prophecies.");
            BankCharacterCheckpoint.Save(player);
            // The gift-checkpoint path records no snapshot and leaves the flag set; the native
            // save observer clears it once the saved text matches.
            if (observeGiftPacket)
            {
                _claimInFlight = false;
                _fault = "";
                return;
            }
            // With local authority the snapshot is recorded at once; otherwise the state is
            // captured now and recorded only after the server reports the write durable.
            if (ServerCharacterOperations.LocalAuthority(player))
                RememberSavedSnapshot(player, Get(player), ReadCompanions(player));
            else
            {
                ProphecyProgress staged = Get(player);
                string[] companions = ReadCompanions(player);
                ServerCharacterOperations.AfterDurable(() =>
                    RememberSavedSnapshot(player, staged, companions));
            }
            _checkpointRequired = false;
            _claimInFlight = false;
            _fault = "";
        }

        /// <summary>
        /// Returns true when the credit is consumed (already processed, retired or applied) and
        /// false when the caller should offer it again later.
        /// </summary>
        internal static bool AcceptEvent(ProphecyCredit credit)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != credit.Character
                || !ProphecyXpBridge.Ready || _claimInFlight || ProphecyGiftDelivery.InFlight)
                return false;
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return false;
            try
            {
                ProphecyProgress value = Get(player);
                // Stream and sequence make replays idempotent: an already processed credit reports
                // success without change.
                if (value.HasProcessed(credit.Stream, credit.Sequence)) return true;
                if (!CanCheckpoint(player)) return false;
                bool migrationCandidate = _document?.Value<int>("schema") is 1 or 2 or 3;
                // An old-schema document under required server operations is migrated through a
                // deferred retry using a copy of the credit made by a JSON round trip.
                if (migrationCandidate && ServerCharacterOperations.Required)
                {
                    ProphecyCredit retained = JsonUtility.FromJson<ProphecyCredit>(
                        JsonUtility.ToJson(credit));
                    if (ServerCharacterOperations.Defer(player, "prophecy-migration",
                        () => AcceptEvent(retained)))
                        return false;
                }
                // The bound keeps favor within a long: 12.3456 XP gives 12345.6, which rounds to
                // 12346, and 0.0005 XP gives 0.5, which rounds away from zero to 1.
                if (!double.IsFinite(credit.ActualXp) || credit.ActualXp < 0
                    || credit.ActualXp * 1000d > 1e12)
                    throw new InvalidDataException("Prophecy XP is outside its authenticated bound.");
                long favor = checked((long)Math.Round(credit.ActualXp * 1000d,
                    MidpointRounding.AwayFromZero));
                ProphecyEvent evidence = new ProphecyEvent(credit.EventId, credit.Stream,
                    credit.Sequence, favor, credit.Floor, credit.RewardTier,
                    credit.Named, credit.Boss, credit.Clear,
                    credit.XpPerFavor == 0 ? 100 : credit.XpPerFavor, credit.Shrine,
                    credit.EarlyRift, credit.HalfFavor);
                // The prefix change is assigned first so that value is again the cached object,
                // which the next Assign's reference check needs.
                ProphecyProgress prefixed = value.WithAcceptedPrefix(credit.Stream,
                    ProphecyXpBridge.AcceptedPrefix(credit));
                if (!ReferenceEquals(prefixed, value))
                {
                    Assign(player, value, prefixed);
                    value = prefixed;
                }
                CharacterAccount identity = CharacterSave.Get(player);
                // A credit from another character epoch or reset is recorded as retired rather
                // than applied.
                if (!credit.MatchesCharacterEpoch(identity.epoch, identity.fullReset))
                {
                    Assign(player, value, value.RetireEvent(evidence));
                    if (migrationCandidate) Save(player);
                    return true;
                }
                // Reward reservations are frozen through a callback that may also post notices.
                ProphecyProgress updated = value.ApplyEvent(evidence,
                    reservation => ProphecyRewards.Freeze(player, reservation, Notice));
                Assign(player, value, updated);
                _fault = "";
                // Only migrations save here; otherwise the checkpoint flag stays set for a later
                // Save.
                if (migrationCandidate) Save(player);
                return true;
            }
            catch (Exception error)
            {
                Fault(error);
                return false;
            }
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { ProphecyGiftDelivery.Dispose(); return; }
            try
            {
                // Recovery mode is requested when a claim or gift is in flight or an old-schema
                // change is still unsaved; discard recovery may then take over this tick.
                bool claimRecovery = _owner == player && (_claimInFlight
                    || ProphecyGiftDelivery.InFlight
                    || (_checkpointRequired && _document?.Value<int>("schema") is 1 or 2 or 3));
                if (ProphecyDiscardRecovery.Tick(player, claimRecovery)) return;
                ProphecyProgress value = Get(player);
                // Gift delivery runs only when it reports that a checkpoint is needed for the
                // current state.
                if (!ProphecyGiftDelivery.RequiresCheckpoint(player, value)) return;

                TickGiftDelivery(player, value);
            }
            catch (Exception error) { Fault(error); }
        }

        private static void TickGiftDelivery(Player player, ProphecyProgress state)
        {
            PrepareGiftCheckpoint(player, state);
            // Delivery may proceed only when companions still equal their saved values and a
            // checkpoint is allowed.
            bool ready = SavedCompanionsMatch(player) && CanCheckpoint(player);
            ProphecyGiftDelivery.Tick(player, state, ready, PacketWasSaved,
                () => GiftPosition(player), id => CommitGift(player, id),
                (id, original) => RetireGift(player, id, original));
        }

        /// <summary>
        /// Due when an unsaved change added a pending packet that is not in the saved snapshot and
        /// nothing is in flight.
        /// </summary>
        private static void PrepareGiftCheckpoint(Player player, ProphecyProgress state)
        {
            bool due = _checkpointRequired && !_claimInFlight
                && !ProphecyGiftDelivery.InFlight
                && state.Pending.Any(packet => !PacketWasSaved(packet));
            if (!due || !GiftCheckpoint.Due(Time.unscaledTimeAsDouble)
                || MarketplaceLedger.Mutating || !CanCheckpoint(player)
                || !GiftPosition(player).HasValue)
                return;
            // Without local authority, the preparation is deferred and runs again later with
            // freshly read state.
            if (!ServerCharacterOperations.LocalAuthority(player)
                && ServerCharacterOperations.Defer(player, "prophecy-gift-ready",
                    () =>
                    {
                        if (player == Player.m_localPlayer)
                            PrepareGiftCheckpoint(player, Get(player));
                    }))
                return;
            // TryPrepare re-checks the same conditions before saving on the gift-checkpoint path.
            GiftCheckpoint.TryPrepare(Time.unscaledTimeAsDouble, due,
                () => player == Player.m_localPlayer && !MarketplaceLedger.Mutating
                    && CanCheckpoint(player) && GiftPosition(player).HasValue, () => Save(player, true));
        }

        /// <summary>
        /// Completes the claim if the packet is still pending; if not, it accepts only an existing
        /// matching done receipt, so a repeated commit is harmless and a mismatch throws.
        /// </summary>
        private static void CommitGift(Player player, string packetId)
        {
            ProphecyProgress value = Get(player);
            if (value.Pending.Any(packet => packet.PacketId == packetId))
                Assign(player, value, value.CompleteClaim(new[] { packetId }));
            else if (!player.m_customData.TryGetValue(
                "mellarel.beyond.prophecy.gift.v1", out string state)
                || state != "done:" + packetId)
                throw new InvalidDataException(
                    "The published prophecy packet no longer matches its native receipt; evidence retained.");
            // The receipt is written before Save so it is part of the same checkpoint as the
            // completed claim.
            player.m_customData["mellarel.beyond.prophecy.gift.v1"] = "done:" + packetId;
            Save(player);
        }

        /// <summary>
        /// Retires a pending gift only if its stored JSON still deep-equals the original; when
        /// already gone, only a matching "retired:" receipt is accepted.
        /// </summary>
        private static void RetireGift(Player player, string id, JObject original)
        {
            ProphecyProgress value = Get(player);
            if (value.Pending.Any(packet => packet.PacketId == id))
            {
                // SingleOrDefault throws if more than one pending entry has this id.
                if (!JToken.DeepEquals(
                    _document?["pending"]?.SingleOrDefault(value => value.Value<string>("id") == id),
                    original))
                    throw new InvalidDataException(
                        "Archived gift changed before native retirement; original retained.");
                Assign(player, value, value.ArchiveBlockedGift(id));
            }
            else if (!player.m_customData.TryGetValue(
                "mellarel.beyond.prophecy.gift.v1", out string state)
                || state != "retired:" + id)
                throw new InvalidDataException(
                    "Missing native gift retirement receipt; no removal or replay authorized.");
            player.m_customData["mellarel.beyond.prophecy.gift.v1"] = "retired:" + id;
            Save(player);
        }

        /// <summary>
        /// Returns a spawn point 2.5 above the ground at the player's x and z, or null when the
        /// player, scene or Beyond state makes delivery unsuitable.
        /// </summary>
        private static Vector3? GiftPosition(Player player)
        {
            if (player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()
                || player.InCutscene() || player.IsAttached() || player.IsSwimming()
                || Game.instance == null || ZNet.instance == null
                || ZNetScene.instance == null
                || !ZNetScene.instance.IsAreaReady(player.transform.position))
                return null;
            TrialClient trial = BeyondPlugin.Instance?.Runtime?.Client;
            RiftWalkService riftWalk = BeyondPlugin.Instance?.RiftWalk;
            // Inside Beyond either gift-ready flag allows delivery; outside, any transition, busy
            // rift walk or visit marker blocks it.
            if (trial?.IsInsideBeyond == true)
            {
                if (!trial.ProphecyGiftReady && riftWalk?.ProphecyGiftReady != true)
                    return null;
            }
            else if (trial?.ProphecyGiftTransition == true || riftWalk?.BusyLocal == true
                || RiftVisitMarker.Has(player) || VisitChainMarker.Has(player)
                || BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true)
                return null;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "blocker", "vehicle");
            Vector3 origin = player.transform.position;
            // The ray starts 2 above the feet and runs 5 down; ground must face up with normal y
            // of at least 0.7 (about 45 degrees of slope) and be no more than 0.4 above the feet.
            if (!Physics.Raycast(origin + Vector3.up * 2f, Vector3.down,
                    out RaycastHit ground, 5f, mask, QueryTriggerInteraction.Ignore)
                || ground.normal.y < 0.7f || ground.point.y > origin.y + 0.4f)
                return null;
            // Four probes 0.45 out must each find ground within 0.2 of the centre hit, rejecting
            // edges and steps.
            foreach (Vector3 offset in new[] {
                Vector3.right * 0.45f, Vector3.left * 0.45f,
                Vector3.forward * 0.45f, Vector3.back * 0.45f })
            {
                if (!Physics.Raycast(ground.point + offset + Vector3.up * 0.35f,
                        Vector3.down, out RaycastHit local, 0.7f, mask,
                        QueryTriggerInteraction.Ignore)
                    || local.normal.y < 0.7f
                    || Mathf.Abs(local.point.y - ground.point.y) > 0.2f)
                    return null;
            }
            Vector3 centre = new Vector3(origin.x,
                ground.point.y + 2.5f, origin.z);
            // The capsule of radius 0.5 from 0.55 up to the spawn centre must be empty of solid
            // geometry.
            if (!ZNetScene.instance.IsAreaReady(ground.point)
                || Physics.CheckCapsule(ground.point + Vector3.up * 0.55f, centre,
                    0.5f, mask, QueryTriggerInteraction.Ignore))
                return null;
            return centre;
        }

        internal static void Select(int slot, string reward, string lens)
        {
            Mutate(player =>
            {
                ProphecyProgress value = Get(player);
                // A locked slot only posts a notice and leaves progress untouched.
                if (!value.IsSlotUnlocked(slot))
                {
                    Notice("This prophecy slot needs "
                        + ProphecyCatalogue.SlotUnlockFavor(slot).ToString("N0", CultureInfo.InvariantCulture)
                        + " lifetime Favor.");
                    return;
                }
                // An empty reward skips the availability check.
                if (reward.Length != 0)
                {
                    string unavailable = RewardUnavailable(reward);
                    if (unavailable.Length != 0) throw new InvalidOperationException(unavailable);
                }
                Assign(player, value, value.Select(slot, reward, lens));
                Save(player);
                // With remote authority the confirmation waits until the server reports the write
                // durable.
                if (ServerCharacterOperations.LocalAuthority(player))
                    Notice("Selection equipped.");
                else ServerCharacterOperations.AfterDurable(() => Notice("Selection equipped."));
            });
        }

        internal static void BuyLens(string lens)
        {
            Mutate(player =>
            {
                ProphecyProgress value = Get(player);
                Assign(player, value, value.BuyLens(lens));
                Save(player);
                if (ServerCharacterOperations.LocalAuthority(player))
                    Notice("Lens unlocked for this character.");
                else ServerCharacterOperations.AfterDurable(() => Notice("Lens unlocked for this character."));
            });
        }

        /// <summary>
        /// Does work only for old schemas, forcing a rewrite and checkpoint; errors become a notice
        /// rather than a fault.
        /// </summary>
        internal static void Flush()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                ProphecyProgress value = Get(player);
                int? schema = _document?.Value<int>("schema");
                if ((schema is 1 or 2 or 3) && CanCheckpoint(player))
                {
                    if (!ServerCharacterOperations.LocalAuthority(player)
                        && ServerCharacterOperations.Defer(
                            player, "prophecy-migration", Flush)) return;
                    Assign(player, value, value);
                    Save(player);
                }
            }
            catch (Exception error) { Notice(ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.")); }
        }

        private static string ClaimPath(Player player) => Path.Combine(
            ProphecyOwnerEvidence.Folder(player), "claim-intent.json");

        /// <summary>
        /// Any failure to read or validate the claim file counts as blocked and requests claim
        /// recovery.
        /// </summary>
        internal static bool InventoryBlocked(Player player)
        {
            if (QuestAltarService.InventoryBlocked(player))
                return true;
            if (ProphecyDiscardRecovery.CheckpointPending(player)
                || (_owner == player && (_claimInFlight || ProphecyGiftDelivery.InFlight)))
                return true;
            try
            {
                bool blocked = ReadInventoryBlocked(player);
                if (blocked) ProphecyDiscardRecovery.RequestClaim(player);
                return blocked;
            }
            catch (Exception error)
            {
                ProphecyDiscardRecovery.RequestClaim(player);
                ProphecyFeedback.Report(error, "Prophecies need attention. Your saved progress is safe.");
                return true;
            }
        }

        /// <summary>
        /// A missing claim file with no backup, temporary file or claim state means not blocked; a
        /// valid intent blocks until ClaimKey reads "done:" plus its id, and any other contents
        /// throw.
        /// </summary>
        private static bool ReadInventoryBlocked(Player player)
        {
            if (_owner == player && (_claimInFlight || ProphecyGiftDelivery.InFlight)) return true;
            string path = ClaimPath(player);
            player.m_customData.TryGetValue(ClaimKey, out string state);
            if (ProphecyDiscardRecovery.Matches(player, "claim", state)) return false;
            if (!File.Exists(path))
            {
                if (File.Exists(path + ".bak") || File.Exists(path + ".tmp")
                    || !string.IsNullOrEmpty(state))
                    throw new InvalidDataException("Prophecy claim primary is missing; originals retained.");
                return false;
            }
            // Reading is capped at 256 KiB.
            JObject intent = ProphecyOwnerEvidence.Read(path, 256 * 1024);
            bool Hash(string field) => intent[field]?.Type == JTokenType.String
                && ValidDigest(intent.Value<string>(field));
            string id = intent.Value<string>("id") ?? "";
            if (intent["schema"]?.Type == JTokenType.Integer
                && intent["character"]?.Type == JTokenType.Integer
                && intent.Value<int>("schema") == 1
                && intent.Value<long>("character") == player.GetPlayerID()
                && Guid.TryParseExact(id, "N", out _)
                && Hash("packet") && Hash("before") && Hash("after") && Hash("digest")
                && intent.Value<string>("state") == "intent"
                && intent["payloads"] is JArray payloads && payloads.Count >= 1
                && payloads.Count <= 10
                && !payloads.Any(payload => payload.Type != JTokenType.String
                    || !ValidPayload(payload.Value<string>()))
                && intent.Value<string>("digest")
                    == ProphecyOwnerEvidence.Digest(string.Join("|", payloads.Values<string>())))
                return state != "done:" + id;
            throw new InvalidDataException("Invalid prophecy claim intent; originals retained.");
        }

        /// <summary>
        /// Exactly 64 lowercase hex characters; uppercase digits are rejected.
        /// </summary>
        private static bool ValidDigest(string value) => value is { Length: 64 }
            && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Clears the whole cache for the local player; unlike Dispose it also resets checkpoint
        /// timing and the notice timer.
        /// </summary>
        internal static void DiscardCheckpointed(Player player)
        {
            if (player != Player.m_localPlayer) return;
            ProphecyGiftDelivery.Dispose();
            _owner = null;
            _raw = null;
            _progress = null;
            _document = null;
            _checkpointRequired = false;
            _claimInFlight = false;
            _fault = "";
            SavedPackets.Clear();
            _savedCompanions = Array.Empty<string>();
            GiftCheckpoint.Reset();
            _notice = "";
            _noticeUntil = 0f;
        }

        /// <summary>
        /// Accepts up to 8192 characters decoding to 1..6000 bytes; 8192 base64 characters decode
        /// to at most 6144 bytes, so the byte limit is the tighter bound.
        /// </summary>
        private static bool ValidPayload(string value)
        {
            if (value.Length == 0 || value.Length > 8192) return false;
            try
            {
                int count = Convert.FromBase64String(value).Length;
                return count > 0 && count <= 6000;
            }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Silently skipped while the marketplace ledger is changing; without local authority the
        /// whole mutation is deferred and retried.
        /// </summary>
        private static void Mutate(Action<Player> action)
        {
            if (MarketplaceLedger.Mutating) return;
            try
            {
                if (!CanOpen(out string reason)) throw new InvalidOperationException(reason);
                Player player = Player.m_localPlayer;
                if (!ServerCharacterOperations.LocalAuthority(player)
                    && ServerCharacterOperations.Defer(player, "prophecy-selection", () => Mutate(action)))
                    return;
                if (!CanCheckpoint(player))
                    throw new InvalidOperationException("Finish the pending character or coin operation first.");
                if (_claimInFlight || InventoryBlocked(player))
                    throw new InvalidOperationException("Prophecy claim recovery is required; original evidence retained.");
                ProphecyProgress value = Get(player);
                // Any old schema or pending change is saved first so the action starts from a
                // checkpointed state.
                if (_document?.Value<int>("schema") is 1 or 2 or 3)
                    Assign(player, value, value);
                Save(player);
                // Cleared before the action so that only the action's own notice shows.
                _notice = "";
                _noticeUntil = 0;
                action(player);
                _fault = "";
            }
            catch (Exception error) { Notice(ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.")); }
        }

        private static void Notice(string text)
        {
            _notice = text;
            // A notice shows for 10 seconds of unscaled time.
            _noticeUntil = Time.unscaledTime + 10;
        }

        internal static void ClearNotice()
        {
            _notice = "";
            _noticeUntil = 0f;
        }

        /// <summary>
        /// The fault stays until a successful path clears it, and it overrides every other status.
        /// </summary>
        private static void Fault(Exception error)
        {
            _fault = ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
        }

        /// <summary>
        /// Drops the whole cache and delivery state regardless of player; checkpoint timing and the
        /// notice timer are left as they are.
        /// </summary>
        internal static void Dispose()
        {
            ProphecyGiftDelivery.Dispose();
            _owner = null;
            _progress = null;
            _raw = null;
            _document = null;
            _checkpointRequired = false;
            _claimInFlight = false;
            _fault = "";
            _notice = "";
            SavedPackets.Clear();
            _savedCompanions = Array.Empty<string>();
        }
    }
}
