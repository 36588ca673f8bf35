/*
 * Caches one player's prophecy progress, decoded from a custom-data entry, and applies XP credits,
 * slot selections, lens purchases and gift deliveries to it. It also tracks whether the rewritten
 * entry has reached a character checkpoint. Get decodes and caches the entry by owner and raw
 * string. Assign writes a new encoded state and marks a checkpoint as required, and Save runs the
 * bank character checkpoint and records a snapshot of the saved pending packets and companion
 * entries. A native save observer also refreshes that snapshot, and gift delivery checks it
 * through PacketWasSaved and SavedCompanionsMatch before committing or retiring a gift. Errors
 * from the entry points become a fault or notice string, which Status reports.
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

namespace Beyond.Plugin.Integration
{
    internal static class ProphecyService
    {
        /// <summary>
        /// Custom-data key holding the encoded progress; Get compares its raw value with _raw to
        /// decide whether the cached state still applies.
        /// </summary>
        internal const string Key = "mellarel.beyond.prophecies.v1";
        /// <summary>
        /// Claim receipt entry; ReadInventoryBlocked treats a claim as finished only when this
        /// holds "done:" followed by the intent id.
        /// </summary>
        private const string ClaimKey = "mellarel.beyond.prophecy.claim.v1";
        /// <summary>
        /// Pending packets of the latest snapshot known to be saved, keyed by packet id with
        /// ordinal comparison; rebuilt from scratch on every RememberSavedSnapshot.
        /// </summary>
        private static readonly Dictionary<string, ProphecyPacket> SavedPackets = new(StringComparer.Ordinal);
        /// <summary>
        /// Entries saved alongside the main key; ReadCompanions and SavedCompanionsMatch compare
        /// them by index, so this order is what pairs values.
        /// </summary>
        private static readonly string[] SnapshotCompanions =
        {
            "mellarel.beyond.prophecy.gift.v1",
            ClaimKey,
            "mellarel.beyond.prophecy.discard.v1"
        };
        /// <summary>
        /// Empty until a snapshot is remembered, which makes SavedCompanionsMatch return false
        /// because the lengths differ.
        /// </summary>
        private static string[] _savedCompanions = Array.Empty<string>();
        private static Player? _owner;
        private static string? _raw;
        private static ProphecyProgress? _progress;
        private static JObject? _document;
        /// <summary>
        /// Set by Assign when the entry has been rewritten in memory; cleared by Save, by the save
        /// observer when the saved raw matches, or by a reload or dispose.
        /// </summary>
        private static bool _checkpointRequired;
        private static bool _claimInFlight;
        private static string _notice = "";
        /// <summary>
        /// Unscaled time until which _notice is shown by Status.
        /// </summary>
        private static float _noticeUntil;
        /// <summary>
        /// Non-empty fault text takes priority over every other status message.
        /// </summary>
        private static string _fault = "";

        /// <summary>
        /// True only for the cached owner when nothing is waiting for a checkpoint, no claim is in
        /// flight, and server character operations are local or ready.
        /// </summary>
        internal static bool RetirementCheckpointed(Player player) =>
            ReferenceEquals(_owner, player) && !_checkpointRequired && !_claimInFlight &&
            (ServerCharacterOperations.LocalAuthority(player) || ServerCharacterOperations.Ready(player));

        /// <summary>
        /// Precedence: fault, bridge unavailable, a live notice, then gift delivery status, falling
        /// back to the bridge's pending status when that is empty.
        /// </summary>
        internal static string Status =>
            _fault.Length != 0 ? _fault :
            !ProphecyXpBridge.Ready ? "Prophecy progress is unavailable with this mod setup." :
            Time.unscaledTime < _noticeUntil ? _notice :
            ProphecyGiftDelivery.Status.Length == 0 ? ProphecyXpBridge.PendingStatus :
            ProphecyGiftDelivery.Status;

        internal static ProphecyProgress Get(Player player)
        {
            // raw stays null when the entry is absent, and a null _raw then counts as a match.
            player.m_customData.TryGetValue(Key, out var raw);
            // Cache hit needs the same Player instance and an identical raw string; any outside
            // rewrite of the entry forces a fresh decode.
            if (ReferenceEquals(_owner, player) && !(_progress is null) && _raw == raw)
            {
                ObserveNativeSaves(player);
                return _progress;
            }
            // If the entry changed while our own write is still waiting for its checkpoint, the
            // cached fields are kept as they are and the caller gets the exception instead of a
            // reload.
            if (ReferenceEquals(_owner, player) && _checkpointRequired)
                throw new InvalidDataException("Prophecy character changed before its checkpoint; exact evidence retained.");
            JObject? document = null;
            // A missing entry yields fresh progress with a null document; otherwise the parsed
            // JSON is kept for later schema checks.
            ProphecyProgress progress = raw is null ? ProphecyProgress.Create() :
                ProphecyStateCodec.Read(raw, out document);
            // A schema 3 document whose pending list still has the packet named by a "done:" gift
            // receipt conflicts with that receipt. For example, receipt "done:abc" with pending id
            // "abc" triggers recovery; Substring(5) strips the five-character "done:" prefix.
            if (!(document is null) && document.Value<int>("schema") == 3 &&
                player.m_customData.TryGetValue("mellarel.beyond.prophecy.gift.v1", out var delivery) &&
                delivery.StartsWith("done:", StringComparison.Ordinal) &&
                document["pending"] is JArray pending && pending.OfType<JObject>()
                    .Any(packet => packet.Value<string>("id") == delivery.Substring(5)))
            {
                ProphecyDiscardRecovery.RequestGiftReceipt(player);
                throw new InvalidDataException("Native gift receipt conflicts with the original pending packet; original prophecy data retained.");
            }
            // Switching to a different player drops the previous owner's gift delivery before the
            // cache is replaced.
            if (!ReferenceEquals(_owner, player))
                ProphecyGiftDelivery.Dispose();
            _owner = player; _raw = raw; _progress = progress; _document = document;
            _checkpointRequired = false; _claimInFlight = false; _fault = "";
            // Freshly loaded state is taken as the saved baseline for PacketWasSaved and
            // SavedCompanionsMatch.
            RememberSavedSnapshot(player, progress, ReadCompanions(player));
            ObserveNativeSaves(player);
            return progress;
        }

        private static void ObserveNativeSaves(Player player)
        {
            // Registers the snapshot observer only once per player and key.
            if (NativeCharacterSaveObserver.ObservingSnapshots(player, Key)) return;
            NativeCharacterSaveObserver.ObserveSnapshots(player, Key, SnapshotCompanions,
                (savedRaw, companions) =>
                {
                    // Callbacks that arrive after the owner changed are ignored.
                    if (!ReferenceEquals(_owner, player)) return;
                    ProphecyProgress saved = ProphecyStateCodec.Read(savedRaw, out _);
                    RememberSavedSnapshot(player, saved, companions);
                    // The checkpoint flag clears only when the saved raw equals the current
                    // in-memory raw and the companions also match; a later unsaved Assign keeps it
                    // set.
                    if (_raw == savedRaw && SavedCompanionsMatch(player))
                        _checkpointRequired = false;
                });
        }

        private static string[] ReadCompanions(Player player)
        {
            // A missing companion stays null at its index, which equals a missing current value in
            // SavedCompanionsMatch.
            var values = new string[SnapshotCompanions.Length];
            for (int i = 0; i < SnapshotCompanions.Length; i++)
                if (player.m_customData.TryGetValue(SnapshotCompanions[i], out string? value)) values[i] = value;
            return values;
        }

        private static bool SavedCompanionsMatch(Player player)
        {
            if (_savedCompanions.Length != SnapshotCompanions.Length) return false;
            for (int i = 0; i < SnapshotCompanions.Length; i++)
            {
                player.m_customData.TryGetValue(SnapshotCompanions[i], out string? current);
                if (_savedCompanions[i] != current) return false;
            }
            return true;
        }

        private static void RememberSavedSnapshot(Player player, ProphecyProgress saved, string[] companions)
        {
            // Snapshots for a player other than the cached owner are dropped.
            if (!ReferenceEquals(_owner, player)) return;
            SavedPackets.Clear();
            // Dictionary.Add throws if the saved progress lists the same packet id twice.
            foreach (ProphecyPacket packet in saved.Pending) SavedPackets.Add(packet.PacketId, packet);
            // Cloned so that later changes to the caller's array cannot alter the remembered
            // snapshot.
            _savedCompanions = (string[])companions.Clone();
        }

        /// <summary>
        /// A packet counts as saved only when its id is in the snapshot and every listed field,
        /// including the payload sequence, is equal.
        /// </summary>
        private static bool PacketWasSaved(ProphecyPacket packet) =>
            SavedPackets.TryGetValue(packet.PacketId, out ProphecyPacket? saved) &&
            packet.EventId == saved.EventId && packet.Slot == saved.Slot && packet.RewardId == saved.RewardId &&
            packet.LensId == saved.LensId && packet.Floor == saved.Floor && packet.RewardTier == saved.RewardTier &&
            packet.Charges == saved.Charges && packet.Payloads.SequenceEqual(saved.Payloads);

        /// <summary>
        /// Returns the encoded reset state for the caller to store; it does not assign or save
        /// anything itself. It refuses while a claim, gift or inventory block is active, and for
        /// non-local or unsaved players.
        /// </summary>
        internal static string PrepareReset(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer) || player.GetPlayerID() == 0L ||
                (ReferenceEquals(_owner, player) && _claimInFlight) || InventoryBlocked(player))
                throw new InvalidOperationException("Finish saving prophecy progress before resetting Beyond.");
            ProphecyProgress progress = Get(player);
            if (_fault.Length != 0 || progress.Pending.Count != 0 || ProphecyGiftDelivery.ResetBlocked(player, progress))
                throw new InvalidOperationException("Let prophecy gifts finish arriving before resetting Beyond.");
            // Only schema 4 documents, or no stored document, may be reset; older schemas have to
            // migrate through a save first.
            if (!(_document is null) && _document.Value<int>("schema") != 4)
                throw new InvalidOperationException("Let prophecy progress finish saving before resetting Beyond.");
            return ProphecyStateCodec.Write(progress.WithReset(), _document!);
        }

        internal static bool CanOpen(out string reason)
        {
            // reason is set before each check, so a false return carries the message of the check
            // that failed.
            reason = "Speak to the Threadseer after arriving at the trader island.";
            if (Player.m_localPlayer is null || BeyondPlugin.Instance?.Runtime?.Client?.HubProphecyAccess != true)
                return false;
            reason = "Close the other window first.";
            if (MenuInput.OtherUi || Valheiman.Api.Progression.TreeOpen)
                return false;
            // Get serves as a load probe here, and a load error becomes the refusal reason.
            try { Get(Player.m_localPlayer); }
            catch (Exception error) { reason = ProphecyFeedback.Report(error, "Prophecies couldn't open. Your saved progress is safe."); return false; }
            reason = "";
            return true;
        }

        internal static string RewardUnavailable(string rewardId)
        {
            // Level passed on is highest + 1 clamped to 1..20; highest 25 gives 20, and highest 0
            // gives 1.
            if (Player.m_localPlayer is not null)
                return ProphecyRewards.Unavailable(Player.m_localPlayer, rewardId,
                    Math.Max(1, Math.Min(20, CharacterSave.Get(Player.m_localPlayer).highest + 1)));
            return "Wait for your character.";
        }

        /// <summary>
        /// All listed conditions must pass for a checkpoint. The inventory block is ignored while a
        /// claim or gift is in flight, because those in-flight states set the block themselves.
        /// </summary>
        private static bool CanCheckpoint(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer) || player.GetPlayerID() == 0L ||
                Game.instance is null || ZNet.instance is null || player.IsTeleporting() || player.InCutscene() ||
                !(ServerCharacterOperations.LocalAuthority(player) || ServerCharacterOperations.Ready(player) ||
                  ServerCharacterOperations.LocalCheckpointed(player)) ||
                (!_claimInFlight && !ProphecyGiftDelivery.InFlight && InventoryBlocked(player)) ||
                !CharacterSave.Checkpointed || BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) ||
                Pov6IslandTransactions.Blocked(player) || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(player))
                return false;
            return true;
        }

        private static void Assign(Player player, ProphecyProgress expected, ProphecyProgress next)
        {
            // Optimistic check: expected must be the exact instance Get returns now, so a reload
            // or another Assign in between rejects the change.
            if (!ReferenceEquals(Get(player), expected))
                throw new InvalidOperationException("Prophecy selection changed; reload the current view.");
            // A null document, meaning no stored entry, is treated as the current schema 4.
            int schema = _document?.Value<int>("schema") ?? 4;
            bool migration = schema is 1 or 2 or 3;
            // Unchanged progress is skipped unless migrating; Flush and Mutate rely on
            // Assign(before, before) to force the rewrite of older schemas.
            if (ReferenceEquals(expected, next) && !migration) return;
            string encoded = ProphecyStateCodec.Write(next, _document, out JObject migrated);
            // Before an older-schema entry is overwritten, its original raw text is preserved as
            // evidence labelled with its schema.
            if (migration && _raw is not null)
            {
                string originalPath = BeyondDataPaths.Character(player.GetPlayerID());
                string original = _raw;
                string label = schema switch { 1 => "schema-v1", 2 => "schema-v2", _ => "schema-v3" };
                ProphecyCatalogueEvidence.Preserve(originalPath, original, label);
            }
            // Cache and entry are updated together so the next Get is a cache hit; the write stays
            // unsaved until Save.
            _progress = next; _raw = encoded; _document = migrated; player.m_customData[Key] = encoded;
            _checkpointRequired = true;
        }

        private static void Save(Player player)
        {
            if (!_checkpointRequired) return;
            if (!CanCheckpoint(player))
                throw new InvalidOperationException("Finish the pending character or coin operation before saving prophecies.");
            BankCharacterCheckpoint.Save(player);
            // Under local authority the save is durable at once, so the snapshot is recorded now.
            // Otherwise the progress and companions are captured now but remembered only after the
            // server confirms durability, so unconfirmed packets are not treated as saved.
            if (ServerCharacterOperations.LocalAuthority(player))
                RememberSavedSnapshot(player, Get(player), ReadCompanions(player));
            else
            {
                ProphecyProgress saved = Get(player);
                string[] companions = ReadCompanions(player);
                ServerCharacterOperations.AfterDurable(() => RememberSavedSnapshot(player, saved, companions));
            }
            _checkpointRequired = false; _claimInFlight = false; _fault = "";
        }

        /// <summary>
        /// Returns true when the credit is settled (applied, retired or already processed); false
        /// tells the caller to offer it again later.
        /// </summary>
        internal static bool AcceptEvent(ProphecyCredit credit)
        {
            Player? player = Player.m_localPlayer;
            if (player is null || player.GetPlayerID() != credit.Character || !ProphecyXpBridge.Ready ||
                _claimInFlight || ProphecyGiftDelivery.InFlight ||
                !(ServerCharacterOperations.LocalAuthority(player) || ServerCharacterOperations.Ready(player) ||
                  ServerCharacterOperations.LocalCheckpointed(player)))
                return false;
            try
            {
                ProphecyProgress before = Get(player);
                // Credits are idempotent by stream and sequence.
                if (before.HasProcessed(credit.Stream, credit.Sequence)) return true;
                if (!CanCheckpoint(player)) return false;
                bool migrate = _document?.Value<int>("schema") is 1 or 2 or 3;
                if (migrate && ServerCharacterOperations.Required)
                {
                    // Copies the credit through a Unity JSON round trip so the deferred retry
                    // works on its own copy.
                    ProphecyCredit retained = JsonUtility.FromJson<ProphecyCredit>(JsonUtility.ToJson(credit));
                    // If Defer queues the retry, it returns true and this call reports not
                    // accepted; otherwise the migration continues inline.
                    if (ServerCharacterOperations.Defer(player, "prophecy-migration", () => AcceptEvent(retained)))
                        return false;
                }
                // Bounds ActualXp to at most 1e9, since it is stored in thousandths and 1e9 × 1000
                // = 1e12.
                if (!double.IsFinite(credit.ActualXp) || credit.ActualXp < 0d || credit.ActualXp * 1000d > 1e12)
                    throw new InvalidDataException("Prophecy XP is outside its authenticated bound.");
                // Stored as thousandths rounded away from zero; 12.3456 XP becomes 12345.6 and
                // then 12346.
                long amount = checked((long)Math.Round(credit.ActualXp * 1000d, MidpointRounding.AwayFromZero));
                // A zero XpPerFavor becomes 100.
                var received = new ProphecyEvent(credit.EventId, credit.Stream, credit.Sequence, amount, credit.Floor,
                    credit.RewardTier, credit.Named, credit.Boss, credit.Clear, credit.XpPerFavor == 0 ? 100 : credit.XpPerFavor,
                    credit.Shrine, credit.EarlyRift);
                // The accepted prefix is advanced as a separate Assign; before is then replaced so
                // the next Assign's expected-instance check still passes.
                ProphecyProgress migrated = before.WithAcceptedPrefix(credit.Stream, ProphecyXpBridge.AcceptedPrefix(credit));
                if (!ReferenceEquals(migrated, before)) { Assign(player, before, migrated); before = migrated; }
                CharacterAccount current = CharacterSave.Get(player);
                // A credit from another character epoch or full reset goes to RetireEvent instead
                // of ApplyEvent, which records it without applying it.
                if (!credit.MatchesCharacterEpoch(current.epoch, current.fullReset))
                {
                    Assign(player, before, before.RetireEvent(received));
                    // Only migrations save straight away; otherwise the checkpoint stays required
                    // for a later Save.
                    if (migrate) Save(player);
                    return true;
                }
                // Reward reservations made while applying the event are passed to
                // ProphecyRewards.Freeze, which can post notices.
                ProphecyProgress after = before.ApplyEvent(received, reservation => ProphecyRewards.Freeze(player, reservation, Notice));
                Assign(player, before, after); _fault = "";
                if (migrate) Save(player);
                return true;
            }
            catch (Exception error) { Fault(error); return false; }
        }

        /// <summary>
        /// Per-tick driver: discard recovery runs first, then gift delivery, but only when delivery
        /// says it needs a checkpoint.
        /// </summary>
        internal static void Tick()
        {
            Player? player = Player.m_localPlayer;
            if (player is null) { ProphecyGiftDelivery.Dispose(); return; }
            try
            {
                bool activeOwner = ReferenceEquals(_owner, player);
                // Tells discard recovery whether this owner has claim, gift or unsaved migration
                // work under way.
                bool hasCheckpointedWork = activeOwner && (_claimInFlight || ProphecyGiftDelivery.InFlight ||
                    (_checkpointRequired && _document?.Value<int>("schema") is 1 or 2 or 3));
                // When discard recovery reports that it handled this tick, nothing else runs.
                if (ProphecyDiscardRecovery.Tick(player, hasCheckpointedWork)) return;
                ProphecyProgress progress = Get(player);
                if (!ProphecyGiftDelivery.RequiresCheckpoint(player, progress)) return;
                TickGiftDelivery(player, progress);
            }
            catch (Exception error) { Fault(error); }
        }

        private static void TickGiftDelivery(Player player, ProphecyProgress state)
        {
            // Delivery may checkpoint only when the saved companions still match the live entries
            // and a checkpoint is currently possible.
            bool checkpointReady = SavedCompanionsMatch(player) && CanCheckpoint(player);
            ProphecyGiftDelivery.Tick(player, state, checkpointReady, PacketWasSaved, () => GiftPosition(player),
                id => CommitGift(player, id), (id, original) => RetireGift(player, id, original));
        }

        /// <summary>
        /// If the packet is still pending, its claim is completed; if not, the receipt must already
        /// read "done:" plus the id, as after an earlier commit that saved it.
        /// </summary>
        private static void CommitGift(Player player, string packetId)
        {
            ProphecyProgress current = Get(player);
            if (current.Pending.Any(packet => packet.PacketId == packetId))
                Assign(player, current, current.CompleteClaim(new[] { packetId }));
            else if (!player.m_customData.TryGetValue("mellarel.beyond.prophecy.gift.v1", out string? receipt) ||
                     receipt != "done:" + packetId)
            {
                throw new InvalidDataException("The published prophecy packet no longer matches its native receipt; evidence retained.");
            }
            // The receipt is written on both paths before Save, so progress and receipt are
            // checkpointed together.
            player.m_customData["mellarel.beyond.prophecy.gift.v1"] = "done:" + packetId;
            Save(player);
        }

        /// <summary>
        /// Mirrors CommitGift for blocked gifts, using a "retired:" receipt and archiving instead
        /// of completing.
        /// </summary>
        private static void RetireGift(Player player, string id, JObject original)
        {
            ProphecyProgress current = Get(player);
            if (current.Pending.Any(packet => packet.PacketId == id))
            {
                // The pending JSON for this id must still deep-equal the original delivery's copy;
                // SingleOrDefault throws if more than one entry has the id.
                if (!JToken.DeepEquals(_document?["pending"]?.SingleOrDefault(value => value.Value<string>("id") == id), original))
                    throw new InvalidDataException("Archived gift changed before native retirement; original retained.");
                Assign(player, current, current.ArchiveBlockedGift(id));
            }
            else if (!player.m_customData.TryGetValue("mellarel.beyond.prophecy.gift.v1", out string? receipt) ||
                     receipt != "retired:" + id)
            {
                throw new InvalidDataException("Missing native gift retirement receipt; no removal or replay authorized.");
            }
            player.m_customData["mellarel.beyond.prophecy.gift.v1"] = "retired:" + id;
            Save(player);
        }

        /// <summary>
        /// Returns a drop point 2.5 above flat ground at the player's feet, or null to retry later
        /// when the player is busy, the area is not loaded, or the ground is unsuitable.
        /// </summary>
        private static Vector3? GiftPosition(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || player.IsTeleporting() ||
                player.InCutscene() || player.IsAttached() || player.IsSwimming() || Game.instance is null ||
                ZNet.instance is null || ZNetScene.instance is null || !ZNetScene.instance.IsAreaReady(player.transform.position))
                return null;
            TrialClient? client = BeyondPlugin.Instance?.Runtime?.Client;
            var riftWalk = BeyondPlugin.Instance?.RiftWalk;
            // Inside Beyond, either the client or rift walk must report gift-ready; outside it,
            // any transition, busy rift walk or visit marker blocks the gift.
            if (client?.IsInsideBeyond == true
                ? client is not { ProphecyGiftReady: true } && riftWalk?.ProphecyGiftReady != true
                : client?.ProphecyGiftTransition == true || riftWalk?.BusyLocal == true || RiftVisitMarker.Has(player) ||
                  VisitChainMarker.Has(player) || BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true) return null;
            int ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
            Vector3 feet = player.transform.position;
            // The ray from 2 above the feet travels 5 down, so it covers ground up to 3 below; the
            // hit must be flatter than about 45 degrees and no more than 0.4 above the feet.
            if (!Physics.Raycast(feet + Vector3.up * 2f, Vector3.down, out RaycastHit center, 5f, ground,
                    QueryTriggerInteraction.Ignore) || center.normal.y < 0.7f || center.point.y > feet.y + 0.4f)
                return null;
            // Four probes 0.45 around the centre hit must each find flat ground within 0.2 of its
            // height; each starts 0.35 up and is 0.7 long, covering ±0.35.
            foreach (Vector3 offset in new[] { Vector3.right * .45f, Vector3.left * .45f, Vector3.forward * .45f, Vector3.back * .45f })
            {
                if (!Physics.Raycast(center.point + offset + Vector3.up * .35f, Vector3.down, out RaycastHit edge, .7f,
                        ground, QueryTriggerInteraction.Ignore) || edge.normal.y < .7f ||
                    Mathf.Abs(edge.point.y - center.point.y) > .2f) return null;
            }
            Vector3 target = new(feet.x, center.point.y + 2.5f, feet.z);
            // A capsule of radius 0.5, from 0.55 above the ground up to the target, must be clear
            // of solid layers.
            return ZNetScene.instance.IsAreaReady(center.point) &&
                !Physics.CheckCapsule(center.point + Vector3.up * .55f, target, .5f, ground, QueryTriggerInteraction.Ignore) ?
                target : null;
        }

        internal static void Select(int slot, string reward, string lens)
        {
            Mutate(player =>
            {
                ProphecyProgress before = Get(player);
                // A locked slot only posts a notice; no exception is raised and nothing is
                // assigned.
                if (!before.IsSlotUnlocked(slot))
                {
                    // Formatted with N0 in the invariant culture, so 12000 reads "12,000".
                    Notice($"This prophecy slot needs {ProphecyCatalogue.SlotUnlockFavor(slot).ToString("N0", CultureInfo.InvariantCulture)} lifetime Favor.");
                    return;
                }
                // An empty reward skips the availability check.
                if (reward.Length != 0)
                {
                    string rewardIssue = RewardUnavailable(reward);
                    if (rewardIssue.Length != 0) throw new InvalidOperationException(rewardIssue);
                }
                // Under server authority the confirmation notice waits until the save is durable.
                Assign(player, before, before.Select(slot, reward, lens)); Save(player);
                if (ServerCharacterOperations.LocalAuthority(player)) Notice("Selection equipped.");
                else ServerCharacterOperations.AfterDurable(() => Notice("Selection equipped."));
            });
        }

        internal static void BuyLens(string lens)
        {
            Mutate(player =>
            {
                ProphecyProgress before = Get(player);
                Assign(player, before, before.BuyLens(lens)); Save(player);
                if (ServerCharacterOperations.LocalAuthority(player)) Notice("Lens unlocked for this character.");
                else ServerCharacterOperations.AfterDurable(() => Notice("Lens unlocked for this character."));
            });
        }

        /// <summary>
        /// Migrates an older-schema document when a checkpoint is possible; errors become a notice
        /// rather than a fault.
        /// </summary>
        internal static void Flush()
        {
            try
            {
                if (Player.m_localPlayer is not { } player) return;
                ProphecyProgress progress = Get(player);
                if (_document?.Value<int>("schema") is 1 or 2 or 3 && CanCheckpoint(player))
                {
                    // When not local authority, the whole Flush is deferred and retried by the
                    // server-operation queue.
                    if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(player, "prophecy-migration", Flush))
                        return;
                    // Assigning the same instance forces the migration rewrite.
                    Assign(player, progress, progress);
                    Save(player);
                }
            }
            catch (Exception error) { Notice(ProphecyFeedback.Report(error, "Prophecies need attention. Your saved progress is safe.")); }
        }

        private static string ClaimPath(Player player) => Path.Combine(
            ProphecyOwnerEvidence.Folder(player), "claim-intent.json");

        /// <summary>
        /// Checks run in this order; a blocked or unreadable claim intent also requests claim
        /// recovery, and a read error counts as blocked.
        /// </summary>
        internal static bool InventoryBlocked(Player player)
        {
            if (QuestAltarService.InventoryBlocked(player)) return true;
            if (ProphecyDiscardRecovery.CheckpointPending(player)) return true;
            if (ReferenceEquals(_owner, player) && (_claimInFlight || ProphecyGiftDelivery.InFlight)) return true;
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

        private static bool ReadInventoryBlocked(Player player)
        {
            if (ReferenceEquals(_owner, player) && (_claimInFlight || ProphecyGiftDelivery.InFlight)) return true;
            string path = ClaimPath(player);
            player.m_customData.TryGetValue(ClaimKey, out string? claimReceipt);
            // A receipt matching discard recovery's claim means the claim is settled, and the file
            // is not read.
            if (ProphecyDiscardRecovery.Matches(player, "claim", claimReceipt))
                return false;
            if (!File.Exists(path))
            {
                // Without the primary intent file, leftover .bak or .tmp files or a non-empty
                // receipt are inconsistent, so the read throws.
                if (File.Exists(path + ".bak") || File.Exists(path + ".tmp") || !string.IsNullOrEmpty(claimReceipt))
                    throw new InvalidDataException("Prophecy claim primary is missing; originals retained.");
                return false;
            }
            JObject intent = ProphecyOwnerEvidence.Read(path, 262_144);
            // Every field is type-checked. Payloads must number 1 to 10 and be valid, and the
            // digest must equal ProphecyOwnerEvidence.Digest of the payloads joined with "|".
            if (intent["schema"]?.Type == JTokenType.Integer &&
                intent["character"]?.Type == JTokenType.Integer &&
                intent.Value<int>("schema") == 1 &&
                intent.Value<long>("character") == player.GetPlayerID() &&
                Guid.TryParseExact(intent.Value<string>("id") ?? "", "N", out _) &&
                intent["packet"]?.Type == JTokenType.String && ValidDigest(intent.Value<string>("packet")!) &&
                intent["before"]?.Type == JTokenType.String && ValidDigest(intent.Value<string>("before")!) &&
                intent["after"]?.Type == JTokenType.String && ValidDigest(intent.Value<string>("after")!) &&
                intent["digest"]?.Type == JTokenType.String && ValidDigest(intent.Value<string>("digest")!) &&
                intent.Value<string>("state") == "intent" &&
                intent["payloads"] is JArray payloads &&
                payloads.Count >= 1 && payloads.Count <= 10 &&
                !payloads.Any(payload => payload.Type != JTokenType.String ||
                    !ValidPayload(payload.Value<string>()!)) &&
                intent.Value<string>("digest") == ProphecyOwnerEvidence.Digest(string.Join("|", payloads.Values<string>())))
            {
                // A valid intent blocks the inventory until the receipt reads "done:" plus the
                // intent id.
                return claimReceipt != "done:" + (intent.Value<string>("id") ?? "");
            }
            throw new InvalidDataException("Invalid prophecy claim intent; originals retained.");
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters; uppercase is rejected.
        /// </summary>
        private static bool ValidDigest(string value) =>
            value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Acts only for the local player, and unlike Dispose it also resets the notice timer.
        /// </summary>
        internal static void DiscardCheckpointed(Player player)
        {
            if (!ReferenceEquals(player, Player.m_localPlayer)) return;
            ProphecyGiftDelivery.Dispose();
            _owner = null; _raw = null; _progress = null; _document = null;
            _checkpointRequired = false; _claimInFlight = false; _fault = "";
            SavedPackets.Clear();
            _savedCompanions = Array.Empty<string>();
            _notice = ""; _noticeUntil = 0f;
        }

        private static bool ValidPayload(string value)
        {
            // 8192 Base64 characters decode to at most 6144 bytes, and the decoded length must
            // also be between 1 and 6000.
            if (value.Length == 0 || value.Length > 8192) return false;
            try
            {
                int length = Convert.FromBase64String(value).Length;
                return length > 0 && length <= 6000;
            }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Shared wrapper for UI changes. It checks access, defers to the server when it lacks
        /// authority, and requires a possible checkpoint and no claim block. It saves any migration
        /// or unsaved write before running the action.
        /// </summary>
        private static void Mutate(Action<Player> action)
        {
            // Returns silently while the marketplace ledger is mutating.
            if (MarketplaceLedger.Mutating) return;
            try
            {
                if (!CanOpen(out string why)) throw new InvalidOperationException(why);
                Player player = Player.m_localPlayer!;
                if (!ServerCharacterOperations.LocalAuthority(player) &&
                    ServerCharacterOperations.Defer(player, "prophecy-selection", () => Mutate(action)))
                    return;
                if (!CanCheckpoint(player)) throw new InvalidOperationException("Finish the pending character or coin operation first.");
                if (_claimInFlight || InventoryBlocked(player)) throw new InvalidOperationException("Prophecy claim recovery is required; original evidence retained.");
                ProphecyProgress before = Get(player);
                // Older schemas are rewritten and saved first, so the action starts from a
                // checkpointed state.
                if (_document?.Value<int>("schema") is 1 or 2 or 3) Assign(player, before, before);
                Save(player);
                // The notice is cleared before the action, so only the action's own notice
                // remains.
                _notice = ""; _noticeUntil = 0f; action(player); _fault = "";
            }
            catch (Exception error) { Notice(ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.")); }
        }

        /// <summary>
        /// Notices last 10 seconds of unscaled time.
        /// </summary>
        private static void Notice(string text) { _notice = text; _noticeUntil = Time.unscaledTime + 10f; }
        internal static void ClearNotice() { _notice = ""; _noticeUntil = 0f; }
        private static void Fault(Exception error) { _fault = ProphecyFeedback.Report(error,
            "Prophecies need attention. Your saved progress is safe."); }

        /// <summary>
        /// Clears cached state and snapshot for any player, but leaves _noticeUntil unchanged.
        /// </summary>
        internal static void Dispose()
        {
            ProphecyGiftDelivery.Dispose();
            _owner = null; _progress = null; _raw = null; _document = null;
            _checkpointRequired = false; _claimInFlight = false; _fault = "";
            _notice = "";
            SavedPackets.Clear();
            _savedCompanions = Array.Empty<string>();
        }
    }
}
