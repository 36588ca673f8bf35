using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ProphecyPacket = Beyond.Core.ProphecyPacket;

namespace Beyond.Plugin.Integration
{
    // Committed gifts are live in-world items. Each exact identity proof must be
    // durable and both native completion and a custom-data result receipt must be
    // Valheim-visible before the reward is removed from the immutable queue.
    internal static class ProphecyGiftDelivery
    {
        /// <summary>
        /// Custom-data key holding the receipt: "done:" plus the packet id after a delivery, or
        /// "retired:" plus the packet id after an archival.
        /// </summary>
        internal const string ReceiptKey = "mellarel.beyond.prophecy.gift.v1";
        /// <summary>
        /// Byte ceiling for evidence documents that are read or written: 256 × 1024 = 262144 bytes.
        /// </summary>
        private const int EvidenceMaximum = 256 * 1024;
        /// <summary>
        /// Ceiling of 2621440 bytes, ten times EvidenceMaximum. It is used only for retirement
        /// intents, which embed the whole native progress string under nativeBefore.
        /// </summary>
        private const int RetirementMaximum = 2621440;

        /// <summary>
        /// User-facing progress text; an empty string means nothing is waiting.
        /// </summary>
        internal static string Status { get; private set; } = "";
        /// <summary>
        /// The delivery in progress for the bound character. Tick keeps it across frames while the
        /// visual delay runs, and Commit clears it once completion is recorded.
        /// </summary>
        private static Attempt _attempt;
        /// <summary>
        /// Archival in progress. While it is non-null, Tick only drives CommitRetirement.
        /// </summary>
        private static Retirement _retirement;
        /// <summary>
        /// The player, character ID and world UID that all static state is bound to. Tick calls
        /// Dispose when any of the three changes, so nothing carries over between characters or
        /// worlds.
        /// </summary>
        private static Player _owner;
        private static long _character;
        private static long _world;
        /// <summary>
        /// Receipt value last proven against disk. RequiresCheckpoint and CompletionAuthority
        /// compare it with the live custom-data receipt to notice changes made elsewhere.
        /// </summary>
        private static string _checkedReceipt = "";
        /// <summary>
        /// Set after a checkpointed Tick has passed RecoverLastResult without an exception.
        /// </summary>
        private static bool _checkpointValidated;
        /// <summary>
        /// The discard custom-data value last parsed; DiscardedPackets is rebuilt only when this
        /// value changes.
        /// </summary>
        private static string _discardMarker;
        /// <summary>
        /// Packet IDs that the discard policy reports as retired for this character. Pending
        /// packets in this set are not delivered.
        /// </summary>
        private static readonly HashSet<string> DiscardedPackets =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Packets whose evidence is leftover or conflicting. Delivery skips them until discard
        /// recovery or a retirement removes them from the set.
        /// </summary>
        private static readonly HashSet<string> BlockedPackets =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Unscaled time before which Tick returns at once; each failure sets it two seconds ahead.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Lazy cleanup scan, consumed one directory per NextCompletedRetirement call, together
        /// with the receipt and character it was started for.
        /// </summary>
        private static IEnumerator<string> _completedPublications;
        private static string _completedScanReceipt;
        private static long _completedScanOwner;

        /// <summary>
        /// True while items may already be on the ground or an archival is being committed. In this
        /// window the in-memory state must not be dropped or rebuilt.
        /// </summary>
        internal static bool InFlight => _attempt?.PublicationStarted == true || _retirement != null;

        /// <summary>
        /// Returns true while another character checkpoint is still needed. That is the case when
        /// the binding changed, recovery has not been validated, an attempt, archival or pending
        /// packet exists, or the receipt or discard value in custom data differs from the one last
        /// processed. When everything is idle and unchanged it returns false.
        /// </summary>
        internal static bool RequiresCheckpoint(
            Player player,
            ProphecyProgress state)
        {
            if (_owner != player || _character != player.GetPlayerID()
                || _world != CurrentWorld
                || !_checkpointValidated || _attempt != null
                || _retirement != null
                || state.Pending.Count != 0)
                return true;
            // A missing receipt reads as null and is compared as "", matching the initial
            // _checkedReceipt. The discard value is compared as-is, null included.
            player.m_customData.TryGetValue(ReceiptKey, out string receipt);
            player.m_customData.TryGetValue(
                "mellarel.beyond.prophecy.discard.v1", out string discard);
            return (receipt ?? "") != _checkedReceipt || discard != _discardMarker;
        }

        /// <summary>
        /// Reports whether a progress reset must be refused. Any attempt, blocked packet or pending
        /// reward refuses it. No receipt, or a receipt already covered by discard recovery, allows
        /// it. Otherwise the receipt's evidence must already have a result.json equal to the one
        /// rebuilt from intent and proofs.
        /// </summary>
        internal static bool ResetBlocked(
            Player player, ProphecyProgress state)
        {
            if (_attempt != null || BlockedPackets.Count != 0
                || state.Pending.Count != 0)
                return true;
            player.m_customData.TryGetValue(ReceiptKey, out string receipt);
            if (string.IsNullOrEmpty(receipt)) return false;
            if (ProphecyDiscardRecovery.Matches(player, "gift", receipt))
                return false;
            if (receipt.StartsWith("retired:", StringComparison.Ordinal))
                return RetirementResetBlocked(player, state, receipt);
            // Any other prefix, or an identity that is not 64 lowercase hex characters, throws
            // instead of returning, so callers see an unreadable receipt as an error.
            if (!receipt.StartsWith("done:", StringComparison.Ordinal)
                || !Hash(receipt.Substring(5)))
                throw new InvalidDataException(
                    "Unrecognized prophecy gift receipt; reset refused.");
            string id = receipt.Substring(5);
            string directory = PacketDirectory(player, id);
            // ReadIntent and Result throw on mismatched or incomplete evidence. A missing
            // result.json instead returns true, meaning the last record is still finishing.
            JObject intent = ReadIntent(directory, player.GetPlayerID(), id);
            JObject expected = Result(directory, intent);
            string path = Path.Combine(directory, "result.json");
            return !File.Exists(path)
                || !JToken.DeepEquals(ReadImmutable(path), expected);
        }

        /// <summary>
        /// The per-frame driver, with these callbacks: checkpointed says the character is saved;
        /// packetCheckpointed says a given packet is saved; safePosition supplies ground near the
        /// player or null; commitPacket removes a delivered packet; retirePacket removes an
        /// archived packet using its original JSON. Every exception is caught below and turned into
        /// a retry delay, status text and recovery requests.
        /// </summary>
        internal static void Tick(
            Player player, ProphecyProgress state, bool checkpointed,
            Func<ProphecyPacket, bool> packetCheckpointed,
            Func<Vector3?> safePosition,
            Action<string> commitPacket,
            Action<string, JObject> retirePacket)
        {
            long character = player.GetPlayerID();
            long world = CurrentWorld;
            // Rebinding to a new player, character or world drops everything held for the old one,
            // including the blocked and discarded sets.
            if (_owner != player || _character != character || _world != world)
            {
                Dispose();
                _owner = player;
                _character = character;
                _world = world;
            }
            // Only the local player with a non-zero ID in a loaded world can receive gifts;
            // otherwise an attempt in memory is dropped.
            if (player != Player.m_localPlayer || character == 0 || world == 0)
            {
                CancelBeforeIntent();
                return;
            }
            // Without local authority, Tick waits until the server side reports ready or a local
            // checkpoint exists.
            if (!ServerCharacterOperations.LocalAuthority(player)
                && !ServerCharacterOperations.Ready(player)
                && !ServerCharacterOperations.LocalCheckpointed(player))
                return;
            // Failure backoff; the catch block sets this two seconds ahead.
            if (Time.unscaledTime < _retryAt) return;
            // Tracks which packet is being validated, so the catch block can hand that packet to
            // discard recovery.
            ProphecyPacket packetBeingPublished = null;
            bool publishing = false;
            try
            {
                // An archival in progress takes priority over any delivery.
                if (_retirement != null)
                {
                    CommitRetirement(player, retirePacket);
                    return;
                }
                player.m_customData.TryGetValue(
                    "mellarel.beyond.prophecy.discard.v1", out string discard);
                // The discard list is reparsed only when its custom-data value changes. The set is
                // cleared and refilled, so entries removed from the value stop applying.
                if (_discardMarker != discard)
                {
                    var retired = ProphecyDiscardPolicy.RetiredPacketIds(
                        discard, character);
                    DiscardedPackets.Clear();
                    foreach (string packet in retired) DiscardedPackets.Add(packet);
                    _discardMarker = discard;
                }
                ProphecyPacket discarded = state.Pending.FirstOrDefault(packet =>
                    DiscardedPackets.Contains(packet.PacketId));
                // A pending packet already retired by discard policy is not delivered. Recovery is
                // requested once both the character and that packet are saved; until then the
                // player is asked to wait for a save.
                if (discarded != null)
                {
                    CancelBeforeIntent();
                    if (checkpointed && packetCheckpointed(discarded))
                        ProphecyDiscardRecovery.RequestPacket(
                            player, discarded.PacketId);
                    else Status = "Gift ready; waiting for a character save.";
                    return;
                }
                Attempt existingAttempt = _attempt;
                // After publication has started, items may be on the ground, so Commit is the only
                // way forward. An attempt that was not fully published, or that belongs to another
                // character or world, throws into the catch block.
                if (existingAttempt?.PublicationStarted == true)
                {
                    if (!existingAttempt.PublishedAll
                        || existingAttempt.Character != character
                        || existingAttempt.World != world)
                        throw new InvalidOperationException(
                            "Interrupted prophecy delivery requires recovery.");
                    // Without local authority and before native completion, the commit is handed
                    // to the server deferral, and this frame ends if Defer accepts it. The
                    // deferred action commits only if the same attempt, character and world still
                    // apply. If Defer declines, the commit runs here.
                    if (!ServerCharacterOperations.LocalAuthority(player)
                        && !existingAttempt.NativeCommitted
                        && ServerCharacterOperations.Defer(
                            player, "prophecy-gift-result",
                            () =>
                            {
                                if (_attempt == existingAttempt
                                    && existingAttempt.Character == player.GetPlayerID()
                                    && existingAttempt.World == CurrentWorld)
                                    Commit(existingAttempt, commitPacket);
                            }))
                        return;
                    Commit(existingAttempt, commitPacket);
                    return;
                }
                // No new attempt starts before a character save; an existing attempt may still
                // continue below.
                if (!checkpointed && _attempt == null)
                {
                    Status = state.Pending.Count == 0
                        ? "" : "Gift ready; waiting for a character save.";
                    return;
                }
                // Each checkpointed frame re-validates the receipt. RecoverLastResult returns
                // early when the receipt is unchanged, and if it throws, _checkpointValidated is
                // not set.
                if (checkpointed)
                {
                    RecoverLastResult(player, state);
                    _checkpointValidated = true;
                }
                // A blocked packet that is saved is sent to discard recovery before any other gift
                // is attempted.
                ProphecyPacket blockedPending = state.Pending.FirstOrDefault(
                    candidate => BlockedPackets.Contains(candidate.PacketId));
                if (blockedPending != null && checkpointed
                    && packetCheckpointed(blockedPending))
                {
                    ProphecyDiscardRecovery.RequestPacket(
                        player, blockedPending.PacketId);
                    Status = "Clearing an abandoned gift record.";
                    return;
                }
                // Delivery pauses while the marketplace ledger is changing.
                if (MarketplaceLedger.Mutating) return;
                // The first pending packet that is not blocked is delivered, so one blocked packet
                // does not hold back the ones after it.
                ProphecyPacket pending = state.Pending.FirstOrDefault(
                    candidate => !BlockedPackets.Contains(candidate.PacketId));
                if (pending == null)
                {
                    CancelBeforeIntent();
                    Status = BlockedPackets.Count == 0
                        ? "" : "An earlier gift needs attention. Its record has been kept.";
                    return;
                }
                if (!packetCheckpointed(pending))
                {
                    CancelBeforeIntent(); Status = "Gift ready; waiting for a character save."; return;
                }
                // Restoring items needs the Prophecies bridge, the object database and the network
                // scene. Without them the attempt is dropped and retried on a later frame.
                if (!ProphecyXpBridge.Ready || ObjectDB.instance == null
                    || ZNetScene.instance == null)
                { CancelBeforeIntent(); Status = "Gift ready; waiting for Prophecies."; return; }
                // If validation throws, packetBeingPublished is still set, so the catch block
                // requests discard recovery for this packet. Clearing it right after keeps later
                // failures from being attributed to it.
                packetBeingPublished = pending;
                ValidatePacket(pending);
                packetBeingPublished = null;
                // An attempt built for another packet, or for the same ID whose content changed,
                // is abandoned and rebuilt.
                if (_attempt != null && (_attempt.Packet.PacketId != pending.PacketId
                    || _attempt.Fingerprint != PacketFingerprint(pending)))
                    CancelBeforeIntent();
                string directory = PublicationPath(player, pending.PacketId);
                // Delivery or retirement evidence, sidecars included, for a packet with no attempt
                // in memory means something was already written for it. The packet is blocked and
                // sent to recovery instead of being published again.
                if (_attempt == null && (HasPublicationEvidence(directory)
                    || HasPublicationEvidence(
                        RetirementDirectory(player, pending.PacketId))))
                { BlockPacket(pending.PacketId);
                  ProphecyDiscardRecovery.RequestPacket(player, pending.PacketId);
                  Status = "Archiving a gift that could not be delivered."; return; }
                // The position is asked for every frame, so the effect follows current ground and
                // publication uses fresh coordinates. A null or non-finite value drops the
                // attempt.
                Vector3? center = safePosition();
                if (center == null || !Finite(center.Value))
                { CancelBeforeIntent(); Status = "Gift ready; waiting for safe nearby ground."; return; }
                // A new attempt starts the visual effect and sets ReadyAt 1.2 seconds ahead, so
                // the drop happens on a later frame.
                if (_attempt == null) { if (!checkpointed)
                    { Status = "Gift ready; waiting for a character save."; return; }
                    _attempt = new Attempt(player, pending, directory, center.Value);
                    Status = "A prophecy gift is arriving."; return; }
                // While waiting for ReadyAt, the effect is moved to the latest position.
                _attempt.Effect?.MoveTo(center.Value);
                if (Time.unscaledTime < _attempt.ReadyAt) { return; }
                if (!checkpointed) { Status = "Gift ready; waiting for a character save."; return; }
                Attempt prepared = _attempt;
                // Without local authority, publication itself is deferred. The deferred action
                // re-reads progress and returns without publishing in any of these cases: the
                // attempt was replaced; the player, character or world changed; the packet is gone
                // or its fingerprint changed; the packet is no longer saved; or no finite position
                // is available. Otherwise it publishes at the new position and commits.
                if (!ServerCharacterOperations.LocalAuthority(player)
                    && ServerCharacterOperations.Defer(
                        player, "prophecy-gift-publication",
                        () =>
                        {
                            if (MarketplaceLedger.Mutating || _attempt != prepared
                                || player != Player.m_localPlayer
                                || prepared.Character != player.GetPlayerID()
                                || prepared.World != CurrentWorld)
                                return;
                            ProphecyPacket current = ProphecyService.Get(player).Pending
                                .FirstOrDefault(value => value.PacketId == prepared.Packet.PacketId);
                            Vector3? deferredCenter = safePosition();
                            if (current == null
                                || PacketFingerprint(current) != prepared.Fingerprint
                                || !packetCheckpointed(current)
                                || deferredCenter == null || !Finite(deferredCenter.Value))
                                return;
                            Publish(prepared, deferredCenter.Value);
                            Commit(prepared, commitPacket);
                        }))
                    return;
                // From here on, a failure concerns the attempt's own packet.
                publishing = true;
                Publish(_attempt, center.Value);
                Commit(_attempt, commitPacket);
            }
            catch (Exception error)
            {
                // A failing archival is retried after two seconds. If its native removal already
                // happened, only a receipt repair is requested; otherwise the packet goes to
                // discard recovery.
                if (_retirement != null)
                {
                    if (_retirement.NativeCommitted)
                        ProphecyDiscardRecovery.RequestGiftReceipt(player);
                    else ProphecyDiscardRecovery.RequestPacket(
                        player, _retirement.Id);
                    _retryAt = Time.unscaledTime + 2f;
                    Status = ProphecyFeedback.Report(
                        error, "Finishing the archived gift record.");
                    return;
                }
                Attempt attempt = _attempt;
                // When every item is already dropped and proven, nothing is undone. The receipt is
                // repaired if native completion happened, and the commit is retried after two
                // seconds.
                if (attempt?.PublicationStarted == true && attempt.PublishedAll)
                {
                    if (attempt.NativeCommitted)
                        ProphecyDiscardRecovery.RequestGiftReceipt(player);
                    attempt.StopEffect();
                    _retryAt = Time.unscaledTime + 2f;
                    Status = ProphecyFeedback.Report(error, "Finishing gift delivery.");
                    return;
                }
                // For failures before or during publication, the packet under way is named for
                // discard recovery. That is the attempt's packet once publishing began, or
                // otherwise the packet being validated.
                string publicationPacket = publishing
                    ? attempt?.Packet.PacketId
                    : packetBeingPublished?.PacketId;
                if (publicationPacket != null)
                    ProphecyDiscardRecovery.RequestPacket(player, publicationPacket);
                // If the attempt's directory exists, the packet is blocked and a failure.json is
                // written best-effort, with any exception swallowed. GuardDirectory admits only
                // intent, result and proof files, so failure.json makes later reads of that
                // directory throw.
                if (attempt != null && (Directory.Exists(attempt.Directory)
                    || File.Exists(attempt.Directory)))
                {
                    BlockPacket(attempt.Packet.PacketId);
                    try
                    {
                        WriteImmutable(Path.Combine(attempt.Directory,
                            "failure.json"),
                            new JObject { ["schema"] = 1,
                                ["packet"] = attempt.Packet.PacketId,
                                ["character"] = attempt.Character,
                                ["world"] = attempt.World,
                                ["message"] = error.GetBaseException().Message });
                    }
                    catch { }
                }
                // The attempt is dropped, and Tick waits two seconds before trying again.
                CancelBeforeIntent();
                _retryAt = Time.unscaledTime + 2f;
                Status = ProphecyFeedback.Report(error,
                    "Gift delivery is paused. Progress has been kept.");
            }
        }

        /// <summary>
        /// First, every payload is restored, passed through PassiveTree.Identify.Birth and checked:
        /// its cheat flag must be unchanged and its prefab must be a registered persistent ground
        /// drop. Its serialized bytes become a proof row. Only after all items pass is intent.json
        /// written, so a bad payload leaves nothing on disk. Each item is then dropped, its network
        /// object is compared with the recorded bytes and identity, and its proof file is written
        /// before the result of that check is acted on.
        /// </summary>
        private static void Publish(
            Attempt attempt, Vector3 center)
        {
            if (!ProphecyXpBridge.Ready)
                throw new InvalidOperationException(
                    "Exact native prophecy integration is unavailable.");
            var items = new List<ItemDrop.ItemData>(attempt.Packet.Payloads.Count);
            var nativeProofs = new JArray();
            foreach (string payload in attempt.Packet.Payloads)
            {
                // Birth must not change m_cheated; if it flips the flag, the payload is rejected
                // before anything is written.
                ItemDrop.ItemData item = ProphecyRewards.Restore(payload);
                bool explicitCheat = item.m_cheated;
                PassiveTree.Identify.Birth(item);
                if (item.m_cheated != explicitCheat)
                    throw new InvalidDataException(
                        "Native gift birth changed its explicit cheat flag.");
                GameObject prefab = item.m_dropPrefab;
                ZNetView prefabView = prefab?.GetComponent<ZNetView>();
                // The prefab must carry a persistent ZNetView and an ItemDrop, and must be the
                // exact object ZNetScene returns for its stable name hash. This lets the dropped
                // object persist and be matched by prefab hash later.
                if (prefab == null || prefabView == null || !prefabView.m_persistent
                    || ZNetScene.instance == null
                    || ZNetScene.instance.GetPrefab(prefab.name.GetStableHashCode()) != prefab
                    || prefab.GetComponent<ItemDrop>() == null)
                    throw new InvalidOperationException(
                        "The exact native reward prefab is not registered for persistent ground drops.");
                // Each row pins the prefab name and hash, the native bytes in Base64 with their
                // SHA-256, and the digest of the frozen payload. ReadIntent later re-checks every
                // one of these fields.
                byte[] bytes = NativeBytes(item);
                nativeProofs.Add(new JObject { ["prefab"] = prefab.name,
                    ["prefabHash"] = prefab.name.GetStableHashCode(),
                    ["bytes"] = Convert.ToBase64String(bytes),
                    ["hash"] = Digest(bytes),
                    ["frozenHash"] = ProphecyOwnerEvidence.Digest(payload) });
                items.Add(item);
            }
            // A directory or sidecar left by an earlier run stops publication, so no packet is
            // dropped twice.
            GuardPath(attempt.Directory);
            if (HasPublicationEvidence(attempt.Directory))
                throw new IOException(
                    "An earlier prophecy publication directory requires recovery.");
            var intent = new JObject { ["schema"] = 1, ["rules"] = 4,
                ["character"] = attempt.Character, ["world"] = attempt.World,
                ["packet"] = PacketDocument(attempt.Packet),
                ["fingerprint"] = attempt.Fingerprint,
                ["position"] = new JArray(center.x, center.y, center.z),
                ["native"] = nativeProofs };
            // intent.json is durable before the first drop. A crash mid-drop therefore leaves
            // evidence that makes the next Tick block the packet rather than replay it. From this
            // point InFlight is true.
            WriteImmutable(Path.Combine(attempt.Directory, "intent.json"), intent);
            attempt.Intent = intent;
            attempt.PublicationStarted = true;
            attempt.StopEffect();
            // Collects user:id pairs, so two drops reporting the same network identity fail
            // verification.
            var publishedIdentities = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < items.Count; index++)
            {
                var nativeProof = (JObject)nativeProofs[index];
                // Each item is dropped as a single unit at the same centre point with no rotation.
                ItemDrop drop = ItemDrop.DropItem(items[index], 1, center, Quaternion.identity);
                ZNetView view = drop == null ? null : drop.GetComponent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                byte[] actual = zdo?.GetByteArray(
                    ZDOVars.s_itemData, null) ?? Array.Empty<byte>();
                byte[] expected = Convert.FromBase64String(
                    (string)nativeProof["bytes"]);
                long identityUser = zdo?.m_uid.UserID ?? 0;
                uint identityId = (uint)(zdo?.m_uid.ID ?? 0);
                // A drop counts as verified only if all of these hold: this client owns a valid
                // persistent view and ZDO; the ZDO has a non-zero user and id; the ZDO's prefab
                // hash matches the row; its stored item bytes equal the recorded bytes exactly;
                // and its identity was not already seen in this publication.
                bool verified = view != null && view.IsValid() && view.IsOwner()
                    && view.m_persistent && zdo != null && zdo.Persistent
                    && identityUser != 0 && identityId != 0
                    && zdo.GetPrefab() == (int)nativeProof["prefabHash"]
                    && actual.SequenceEqual(expected)
                    && publishedIdentities.Add(
                        identityUser.ToString(CultureInfo.InvariantCulture) + ":"
                        + identityId);
                // The proof records what was actually observed, bound to the intent by its digest.
                // A missing ZDO records identity 0, prefab 0 and empty bytes.
                var proof = new JObject { ["schema"] = 1,
                    ["packet"] = attempt.Packet.PacketId,
                    ["intent"] = DocumentDigest(intent),
                    ["character"] = attempt.Character, ["world"] = attempt.World,
                    ["index"] = index, ["user"] = identityUser, ["id"] = identityId,
                    ["prefab"] = nativeProof["prefab"].DeepClone(),
                    ["prefabHash"] = zdo?.GetPrefab() ?? 0,
                    ["expected"] = nativeProof["hash"].DeepClone(),
                    ["actual"] = Digest(actual),
                    ["bytes"] = Convert.ToBase64String(actual),
                    ["verified"] = verified };
                // Make every proof immutable before checking it, including a failed one.
                WriteImmutable(ProofPath(attempt.Directory, index), proof);
                // An unverified drop throws after its proof is written. The intent and proofs stay
                // on disk, so the packet is blocked rather than dropped again.
                if (!verified) throw new InvalidDataException(
                    "Native ground-drop identity/payload differs; publication evidence requires recovery.");
            }
            // Result reads back every proof just written and throws on any disagreement, so
            // PublishedAll is set only when the evidence on disk is complete.
            attempt.Result = Result(attempt.Directory, intent);
            attempt.PublishedAll = true;
        }

        /// <summary>
        /// Finishes a published attempt. With local authority, commitPacket removes the packet at
        /// once, result.json is written and the attempt is cleared. Without it, the packet is
        /// removed locally and completion waits for ServerCharacterOperations.AfterDurable. The
        /// NativeCommitted, LocalCommitted and CompletionQueued flags let a retry resume without
        /// calling commitPacket twice or queuing two completions.
        /// </summary>
        private static void Commit(
            Attempt attempt, Action<string> commitPacket)
        {
            if (ServerCharacterOperations.LocalAuthority(_owner))
            {
                if (!attempt.NativeCommitted)
                {
                    commitPacket(attempt.Packet.PacketId);
                    attempt.NativeCommitted = true;
                }
                // WriteImmutable treats a repeated write of identical bytes as success, so a retry
                // after the packet was already removed just confirms the file. When no result is
                // cached, it is rebuilt from the intent.
                WriteImmutable(Path.Combine(attempt.Directory, "result.json"),
                    attempt.Result ?? Result(attempt.Directory, attempt.Intent));
                // The committed receipt is recorded as already verified, so the next checkpoint
                // does not re-read this evidence.
                _checkedReceipt = "done:" + attempt.Packet.PacketId;
                _attempt = null;
                _retryAt = 0f;
                Status = "";
                // The notice is shown only if the same player, character and world are still
                // active. Its failures are reported without undoing the commit.
                try
                {
                    Player player = Player.m_localPlayer;
                    if (player != null && player == _owner
                        && player.GetPlayerID() == attempt.Character
                        && CurrentWorld == attempt.World)
                        ProphecyFulfilmentNotice.Show(
                            player,
                            L.Format("Prophecy fulfilled — {0} ×{1}",
                                L.Text(ProphecyCatalogue.Reward(attempt.Packet.RewardId).Name),
                            attempt.Packet.Payloads.Count.ToString(CultureInfo.InvariantCulture)));
                }
                catch (Exception error)
                {
                    ProphecyFeedback.Report(
                        error, "Prophecies need attention. Your saved progress is safe.");
                }
                return;
            }
            // A completion already waiting for the durable save is not queued a second time.
            if (attempt.CompletionQueued) return;
            if (!attempt.LocalCommitted)
            {
                commitPacket(attempt.Packet.PacketId);
                attempt.LocalCommitted = true;
            }
            attempt.CompletionQueued = true;
            // Runs once the server reports the local change durable. It does nothing if the
            // attempt was replaced or the player, character or world moved on.
            ServerCharacterOperations.AfterDurable(() =>
            {
                Player player = _owner;
                if (_attempt != attempt || player == null
                    || player != Player.m_localPlayer
                    || player.GetPlayerID() != attempt.Character
                    || CurrentWorld != attempt.World) return;
                attempt.NativeCommitted = true;
                try
                {
                    WriteImmutable(Path.Combine(attempt.Directory, "result.json"),
                        attempt.Result ?? Result(attempt.Directory, attempt.Intent));
                }
                catch
                {
                    // A failed result write clears CompletionQueued so a later Tick can queue
                    // completion again. LocalCommitted stays set, so commitPacket is not repeated.
                    attempt.CompletionQueued = false;
                    throw;
                }
                _checkedReceipt = "done:" + attempt.Packet.PacketId;
                _attempt = null;
                _retryAt = 0f;
                Status = "";
                try
                {
                    ProphecyFulfilmentNotice.Show(player, L.Format(
                        "Prophecy fulfilled — {0} ×{1}",
                        L.Text(ProphecyCatalogue.Reward(attempt.Packet.RewardId).Name),
                        attempt.Packet.Payloads.Count.ToString(CultureInfo.InvariantCulture)));
                }
                catch (Exception error)
                {
                    ProphecyFeedback.Report(
                        error, "Prophecies need attention. Your saved progress is safe.");
                }
            });
        }

        /// <summary>
        /// An empty receipt resets the check. An unchanged receipt, or one already covered by
        /// discard recovery, is accepted as it stands. Otherwise ReadLastResult verifies the
        /// evidence; if that throws, a receipt repair is requested and the exception still
        /// propagates, so Tick pauses.
        /// </summary>
        private static void RecoverLastResult(Player player, ProphecyProgress state)
        {
            player.m_customData.TryGetValue(ReceiptKey, out string receipt);
            if (string.IsNullOrEmpty(receipt))
            {
                _checkedReceipt = "";
                return;
            }
            if (receipt == _checkedReceipt) return;
            if (ProphecyDiscardRecovery.Matches(player, "gift", receipt))
            {
                _checkedReceipt = receipt;
                return;
            }
            try { ReadLastResult(player, state, receipt); }
            catch { ProphecyDiscardRecovery.RequestGiftReceipt(player); throw; }
        }

        /// <summary>
        /// A retired receipt is finished through the archival evidence. A done receipt naming a
        /// packet that is still pending contradicts progress, so that packet is blocked and an
        /// exception is thrown. Otherwise intent and proofs are re-verified, and result.json is
        /// written if absent or confirmed byte-identical if present.
        /// </summary>
        private static void ReadLastResult(
            Player player, ProphecyProgress state, string receipt)
        {
            if (receipt.StartsWith("retired:", StringComparison.Ordinal))
            {
                FinishRetirementReceipt(player, state, receipt);
                _checkedReceipt = receipt;
                return;
            }
            if (!receipt.StartsWith("done:", StringComparison.Ordinal)
                || !Hash(receipt.Substring(5)))
                throw new InvalidDataException(
                    "Unrecognized native prophecy gift receipt; evidence retained.");
            string id = receipt.Substring(5);
            string directory = PacketDirectory(player, id);
            if (state.Pending.Any(packet => packet.PacketId == id))
            {
                BlockPacket(id);
                throw new InvalidDataException("Native gift receipt conflicts with a retained pending reward.");
            }
            JObject intent = ReadIntent(directory, player.GetPlayerID(), id);
            JObject native = Result(directory, intent);
            string resultPath = Path.Combine(directory, "result.json");
            WriteImmutable(resultPath, native);
            _checkedReceipt = receipt;
        }

        /// <summary>
        /// Loads and validates intent.json for one packet. The field set must be exact, with schema
        /// 1, rules 3 or 4, a matching character and a non-zero world. The embedded packet must
        /// parse under those rules, carry the requested ID and reproduce the stored fingerprint.
        /// The position must be three finite numbers, and there must be one native row per payload,
        /// each tied to its frozen payload.
        /// </summary>
        private static JObject ReadIntent(
            string directory, long character, string packetId)
        {
            GuardDirectory(directory);
            JObject value = ReadImmutable(Path.Combine(directory, "intent.json"));
            Keys(value, "schema", "rules", "character", "world", "packet",
                "fingerprint", "position", "native");
            // The checked conversion throws OverflowException for a rules value outside int range
            // instead of wrapping.
            var rules = checked((int)Integer(value, "rules"));
            if (Integer(value, "schema") != 1 || rules is < 3 or > 4
                || Integer(value, "character") != character
                || Integer(value, "world") == 0)
                throw new InvalidDataException("Unsupported prophecy delivery intent.");
            var packet = ParsePacket(value["packet"] as JObject
                ?? throw new InvalidDataException("Missing gift packet."), rules);
            if (packet.PacketId != packetId
                || Text(value, "fingerprint") != PacketFingerprint(packet))
                throw new InvalidDataException(
                    "Prophecy delivery binding differs from the exact packet.");
            var position = value["position"] as JArray;
            if (position == null || position.Count != 3
                || position.Any(number =>
                    number.Type is not (JTokenType.Float or JTokenType.Integer)
                    || !double.IsFinite(number.Value<double>())))
                throw new InvalidDataException("Invalid gift position evidence.");
            var proofs = value["native"] as JArray;
            if (proofs == null || proofs.Count != packet.Payloads.Count)
                throw new InvalidDataException("Missing exact native gift payload evidence.");
            for (int index = 0; index < proofs.Count; index++)
            {
                if (!(proofs[index] is JObject proof))
                    throw new InvalidDataException("Invalid gift native row.");
                Keys(proof, "prefab", "prefabHash", "bytes", "hash", "frozenHash");
                string prefab = Text(proof, "prefab");
                byte[] bytes = Bytes(proof, "bytes");
                // The frozen payload decodes to a ZPackage that starts with the prefab name and
                // then the byte 110. The recorded native bytes must also start with 110, and both
                // packages must pass SerializedItem for that prefab.
                var frozen = new ZPackage(Convert.FromBase64String(packet.Payloads[index]));
                var expected = new ZPackage(bytes);
                if (frozen.ReadString() != prefab
                    || frozen.ReadByte() != 110
                    || Integer(proof, "prefabHash") != prefab.GetStableHashCode()
                    || Text(proof, "hash") != Digest(bytes)
                    || Text(proof, "frozenHash") != ProphecyOwnerEvidence.Digest(packet.Payloads[index])
                    || expected.ReadByte() != 110
                    || !SerializedItem(frozen, prefab)
                    || !SerializedItem(expected, prefab))
                    throw new InvalidDataException(
                        "Gift native payload does not match its exact frozen item.");
            }
            return value;
        }

        /// <summary>
        /// Rebuilds the result expected for a publication from its proofs, and throws on any
        /// inconsistency. The number of published-*.json files must equal the native row count.
        /// Each proof must name this packet, intent digest, character, world and index; carry a
        /// unique non-zero identity that fits a uint; have verified set to true; and match its
        /// intent row in prefab, hash and bytes. The returned digests let a comparison with
        /// result.json detect a proof changed after the result was written.
        /// </summary>
        private static JObject Result(string directory, JObject intent)
        {
            GuardDirectory(directory);
            string packetId = Text((JObject)intent["packet"], "id");
            JArray proofs = (JArray)intent["native"];
            string intentDigest = DocumentDigest(intent);
            if (Directory.EnumerateFiles(directory, "published-*.json").Count()
                != proofs.Count)
                throw new InvalidDataException(
                    "Gift publication proof count differs; evidence retained.");
            var digests = new JArray();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < proofs.Count; index++)
            {
                var expected = (JObject)proofs[index];
                JObject proof = ReadImmutable(ProofPath(directory, index));
                Keys(proof, "schema", "packet", "intent", "character", "world",
                    "index", "user", "id", "prefab", "prefabHash",
                    "expected", "actual", "bytes", "verified");
                long user = Integer(proof, "user");
                long drop = Integer(proof, "id");
                string bytes = Text(proof, "bytes");
                byte[] actualBytes = Bytes(proof, "bytes");
                if (Integer(proof, "schema") != 1 || Text(proof, "packet") != packetId
                    || Text(proof, "intent") != intentDigest
                    || Integer(proof, "character") != Integer(intent, "character")
                    || Integer(proof, "world") != Integer(intent, "world")
                    || Integer(proof, "index") != index
                    || user == 0 || drop is <= 0 or > uint.MaxValue
                    || proof["verified"] is not null && proof["verified"].Type != JTokenType.Boolean
                    || proof["verified"]?.Value<bool>() != true
                    || !identities.Add(
                        user.ToString(CultureInfo.InvariantCulture) + ":"
                        + drop.ToString(CultureInfo.InvariantCulture))
                    || Text(proof, "prefab") != Text(expected, "prefab")
                    || Integer(proof, "prefabHash") != Integer(expected, "prefabHash")
                    || Text(proof, "expected") != Text(expected, "hash")
                    || Text(proof, "actual") != Text(expected, "hash")
                    || Digest(actualBytes) != Text(expected, "hash")
                    || bytes != Text(expected, "bytes"))
                    throw new InvalidDataException(
                        "Incomplete or conflicting native gift publication proof; no automatic replay.");
                digests.Add(DocumentDigest(proof));
            }
            return new JObject {
                ["schema"] = 1, ["packet"] = packetId,
                ["character"] = intent["character"].DeepClone(),
                ["world"] = intent["world"].DeepClone(),
                ["intent"] = intentDigest, ["proofs"] = digests,
                ["receipt"] = "done:" + packetId
            };
        }

        /// <summary>
        /// Canonical JSON form of a packet. The digest of its compact text is the packet
        /// fingerprint, so changing any field or the payload order changes the fingerprint.
        /// </summary>
        private static JObject PacketDocument(ProphecyPacket packet) =>
            new JObject {
                ["id"] = packet.PacketId, ["event"] = packet.EventId,
                ["slot"] = packet.Slot, ["reward"] = packet.RewardId,
                ["lens"] = packet.LensId, ["floor"] = packet.Floor,
                ["tier"] = packet.RewardTier, ["charges"] = packet.Charges,
                ["payloads"] = new JArray(packet.Payloads)
            };

        private static string PacketFingerprint(ProphecyPacket packet) =>
            DocumentDigest(PacketDocument(packet));

        /// <summary>
        /// Requires exactly the expected keys and string-only payloads. The int casts run under
        /// checked, so out-of-range numbers throw, and the packet is then validated under the given
        /// rules version.
        /// </summary>
        private static ProphecyPacket ParsePacket(JObject value, int rules = 4)
        {
            Keys(value, "id", "event", "slot", "reward", "lens", "floor", "tier",
                "charges", "payloads");
            var payloads = value["payloads"] as JArray;
            if (payloads == null || payloads.Any(item => item.Type != JTokenType.String))
                throw new InvalidDataException("Invalid frozen gift payload list.");
            var packet = checked(new ProphecyPacket(
                Text(value, "id"), Text(value, "event"), (int)Integer(value, "slot"),
                Text(value, "reward"), Text(value, "lens"), (int)Integer(value, "floor"),
                (int)Integer(value, "tier"), (int)Integer(value, "charges"),
                payloads.Values<string>()));
            ValidatePacket(packet, rules);
            return packet;
        }

        /// <summary>
        /// Rules 3 accepts a fixed lens list with one item per charge. Rules 4 asks
        /// ProphecyLensRules whether the lens fits the slot and how many items each charge yields.
        /// The payload count must equal charges × items: 3 charges of a two-item lens need exactly
        /// 6 payloads, and the limits of 5 charges and 2 items cap a packet at 10.
        /// </summary>
        private static void ValidatePacket(
            ProphecyPacket packet, int rules = 4)
        {
            bool allowed = rules == 3
                ? packet.LensId is "clear" or "swift" or "deep" or "keen" or
                    "echo" or "kindred" or "focused" or "destiny" or "ardent" or
                    "prismatic" or "radiance"
                : rules == 4 && ProphecyLensRules.Allowed(
                    packet.Slot, packet.LensId);
            // A disallowed lens gets 1 here without consulting the lens rules; the check below
            // rejects it regardless.
            int items = rules == 3 || !allowed
                ? 1 : ProphecyLensRules.ItemsPerCharge(packet.LensId);
            if (rules is not (3 or 4) || !Hash(packet.PacketId)
                || !ProphecyCatalogue.ValidIdentity(packet.EventId, 192)
                || packet.Slot is < 0 or > 3
                || !ProphecyCatalogue.IsReward(packet.RewardId)
                || !allowed || packet.Floor is < 1 or > 20
                || packet.RewardTier is < 0 or > 10
                || packet.Charges is < 1 or > 5 || items is < 1 or > 2
                || packet.Payloads.Count != packet.Charges * items
                || packet.Payloads.Any(
                    payload => string.IsNullOrEmpty(payload) || payload.Length > 8192))
                throw new InvalidDataException(
                    "Unsupported exact prophecy ground-delivery packet.");
        }

        /// <summary>
        /// Writes the byte 110 followed by the item's Save output. The result must be 1 to 6000
        /// bytes long and keep that leading byte.
        /// </summary>
        private static byte[] NativeBytes(ItemDrop.ItemData item)
        {
            var serialized = new ZPackage();
            serialized.Write((byte)110);
            item.Save(serialized);
            byte[] bytes = serialized.GetArray();
            if (bytes.Length == 0 || bytes.Length > 6000 || bytes[0] != 110)
                throw new InvalidDataException(
                    "Native gift exceeds its exact byte110 bound.");
            return bytes;
        }

        /// <summary>
        /// Loads one item using version 110 and accepts it only under these conditions: the value
        /// Load returns equals the prefab's stable hash; the stack is 1; quality is at least 1;
        /// durability is finite; and every byte of the package was consumed.
        /// </summary>
        private static bool SerializedItem(ZPackage package, string prefab)
        {
            var item = new ItemDrop.ItemData();
            int version = ItemDrop.ItemData.Load(
                package, item, (Version.Item)110);
            return version == prefab.GetStableHashCode() && item.m_stack == 1
                && item.m_quality >= 1 && float.IsFinite(item.m_durability)
                && package.GetPos() == package.Size();
        }

        /// <summary>
        /// Decodes at most 8192 Base64 characters into 1 to 6000 bytes. Re-encoding must reproduce
        /// the text exactly, so only the canonical spelling of the bytes is accepted.
        /// </summary>
        private static byte[] Bytes(JObject value, string key)
        {
            string text = Text(value, key);
            if (text.Length > 8192)
                throw new InvalidDataException("Gift native bytes exceed their bound.");
            byte[] bytes = Convert.FromBase64String(text);
            if (bytes.Length == 0 || bytes.Length > 6000
                || Convert.ToBase64String(bytes) != text)
                throw new InvalidDataException("Invalid exact native gift bytes.");
            return bytes;
        }

        /// <summary>
        /// Delivery path used when reading existing evidence. It works like PublicationPath but
        /// also throws if .tmp or .bak sidecars of the directory exist.
        /// </summary>
        private static string PacketDirectory(
            Player player, string id)
        {
            string path = PublicationPath(player, id);
            Sidecars(path);
            return path;
        }
        /// <summary>
        /// Identities other than 64 lowercase hex characters are rejected before Path.Combine, so
        /// an ID cannot add separators or dots. The path lies under deliveries in the owner's
        /// evidence folder.
        /// </summary>
        private static string PublicationPath(
            Player player, string id)
        {
            if (!Hash(id)) throw new InvalidDataException("Unsafe gift evidence identity.");
            string path = Path.Combine(ProphecyOwnerEvidence.Folder(player), "deliveries", id);
            GuardPath(path);
            return path;
        }
        /// <summary>
        /// True if the directory or either of its sidecars exists, whether as a file or a
        /// directory.
        /// </summary>
        private static bool HasPublicationEvidence(string directory) =>
            new[] { directory, directory + ".tmp", directory + ".bak" }.Any(
                path => Directory.Exists(path) || File.Exists(path));

        /// <summary>
        /// HashSet.Add returns false for repeats, so each packet is logged only when it is first
        /// blocked.
        /// </summary>
        private static void BlockPacket(string id)
        {
            if (BlockedPackets.Add(id))
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Prophecy gift retained without replay; publication evidence requires recovery: " + id);
        }
        /// <summary>
        /// Index 3 gives published-03.json.
        /// </summary>
        private static string ProofPath(string directory, int index) =>
            Path.Combine(directory, "published-" + index.ToString("D2", CultureInfo.InvariantCulture) + ".json");
        /// <summary>
        /// Each evidence read first rejects links and throws on sidecars, then reads through
        /// ProphecyOwnerEvidence within the size ceiling.
        /// </summary>
        private static JObject ReadImmutable(
            string path, int maximum = EvidenceMaximum)
        {
            GuardPath(path);
            Sidecars(path);
            return ProphecyOwnerEvidence.Read(path, maximum);
        }

        /// <summary>
        /// Write-once store. Identical existing content counts as success and different content
        /// throws. New content goes to a .tmp file opened with CreateNew, is flushed to disk,
        /// renamed into place and read back to confirm.
        /// </summary>
        private static void WriteImmutable(
            string path, JObject value, int maximum = EvidenceMaximum)
        {
            GuardPath(path);
            Sidecars(path);
            byte[] bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
            if (bytes.Length > maximum)
                throw new InvalidDataException("Gift evidence exceeds its safe bound.");
            // The length is checked before reading, so an oversized file is not loaded into
            // memory.
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > maximum
                    || !File.ReadAllBytes(path).SequenceEqual(bytes))
                    throw new IOException("Conflicting immutable gift evidence; originals retained.");
                return;
            }
            // The path is checked for links again once its directories exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            GuardPath(path);
            string temporary = path + ".tmp";
            // CreateNew throws if the temporary file already exists, and FileShare.None keeps
            // other handles out during the write.
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // A crash before this move leaves only the .tmp sidecar, which Sidecars and
            // HasPublicationEvidence then treat as interrupted evidence.
            File.Move(temporary, path);
            if (!File.ReadAllBytes(path).SequenceEqual(bytes))
                throw new IOException("Gift evidence readback differs; originals retained.");
        }

        /// <summary>
        /// The directory must exist and contain only intent.json, result.json and published-00
        /// through published-09. Any subdirectory, sidecar or other file throws; ten proofs match
        /// the largest packet ValidatePacket allows.
        /// </summary>
        private static void GuardDirectory(string path)
        {
            GuardPath(path);
            if (!Directory.Exists(path))
                throw new InvalidDataException("Missing immutable gift delivery evidence.");
            if (Directory.EnumerateFileSystemEntries(path).Any(
                entry => Directory.Exists(entry)
                    || Path.GetFileName(entry) is not "intent.json" and not "result.json"
                    && !Enumerable.Range(0, 10).Any(index =>
                        Path.GetFileName(entry) == Path.GetFileName(ProofPath(path, index)))))
                throw new InvalidDataException("Interrupted or unknown gift delivery evidence requires recovery.");
        }

        /// <summary>
        /// Link rejection is delegated to StoragePathGuard.
        /// </summary>
        private static void GuardPath(string path) => StoragePathGuard.RejectLinks(path);
        /// <summary>
        /// Throws when a .tmp or .bak next to the path exists, whether as a file or a directory.
        /// </summary>
        private static void Sidecars(string path)
        {
            if (File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp")
                || File.Exists(path + ".bak") || Directory.Exists(path + ".bak"))
                throw new IOException("Interrupted gift evidence requires recovery; sidecars retained.");
        }
        /// <summary>
        /// Compares property names as sorted ordinal lists, so order does not matter, but a missing
        /// or extra field throws.
        /// </summary>
        private static void Keys(JObject value, params string[] expected)
        {
            if (!value.Properties().Select(property => property.Name).OrderBy(name => name, StringComparer.Ordinal)
                .SequenceEqual(expected.OrderBy(name => name, StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidDataException("Unsupported gift evidence fields.");
        }
        /// <summary>
        /// Requires a real JSON string token; a number or a missing key throws.
        /// </summary>
        private static string Text(JObject value, string key)
        { if (value[key]?.Type != JTokenType.String) throw new InvalidDataException("Invalid gift text evidence."); return (string)value[key]; }
        /// <summary>
        /// Requires a JSON integer token; a float, a numeric string or a missing key throws.
        /// </summary>
        private static long Integer(JObject value, string key)
        { if (value[key]?.Type != JTokenType.Integer) throw new InvalidDataException("Invalid gift numeric evidence."); return value[key].Value<long>(); }
        /// <summary>
        /// Accepts exactly 64 characters from 0-9 and a-f; uppercase letters fail.
        /// </summary>
        private static bool Hash(string value) => value.Length == 64
            && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
        /// <summary>
        /// Digest of the compact JSON text, so the result depends on property order as well as
        /// values.
        /// </summary>
        private static string DocumentDigest(JObject value) =>
            ProphecyOwnerEvidence.Digest(value.ToString(Formatting.None));
        /// <summary>
        /// SHA-256 as 64 lowercase hex characters; BitConverter output such as "AB-0F" becomes
        /// "ab0f".
        /// </summary>
        private static string Digest(byte[] bytes)
        {
            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        private static bool Finite(Vector3 value) => float.IsFinite(value.x)
            && float.IsFinite(value.y) && float.IsFinite(value.z);
        /// <summary>
        /// Zero when no network instance or world is loaded; Tick treats zero as no world.
        /// </summary>
        private static long CurrentWorld =>
            ZNet.instance == null || ZNet.instance.GetWorld() == null
                ? 0 : ZNet.instance.GetWorldUID();

        /// <summary>
        /// Drops the attempt and stops its effect without touching disk.
        /// </summary>
        private static void CancelBeforeIntent()
        {
            _attempt?.StopEffect();
            _attempt = null;
        }

        /// <summary>
        /// Returns the next finished evidence directory for cleanup, one per call, or null. The
        /// scan covers deliveries and then retirements. It restarts when the character changes, or,
        /// while no scan is running, when the receipt changed. A directory yields null if its ID is
        /// malformed, authority fails, it belongs to the current receipt or a pending packet, it
        /// has sidecars or is empty, or its result does not match. A null for a skipped directory
        /// does not end the scan.
        /// </summary>
        internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(
            Player player)
        {
            player.m_customData.TryGetValue(ReceiptKey, out string scanReceipt);
            if (_completedScanOwner != player.GetPlayerID()
                || (_completedPublications == null
                    && _completedScanReceipt != scanReceipt))
            {
                _completedPublications?.Dispose();
                _completedPublications = null;
                _completedScanOwner = player.GetPlayerID();
                _completedScanReceipt = scanReceipt;
                if (!string.IsNullOrEmpty(scanReceipt))
                    _completedPublications =
                        CompletedDirectories(player).GetEnumerator();
            }
            if (_completedPublications == null) return null;
            if (!_completedPublications.MoveNext())
            {
                _completedPublications.Dispose();
                _completedPublications = null;
                return null;
            }
            string directory = _completedPublications.Current;
            string id = Path.GetFileName(directory);
            // The record named by the current receipt is excluded, since CompletionAuthority and
            // ResetBlocked verify against it.
            if (!Hash(id) || !CompletionAuthority(player, out ProphecyProgress state,
                    out string receipt)
                || receipt.EndsWith(":" + id, StringComparison.Ordinal)
                || state.Pending.Any(packet => packet.PacketId == id)
                || !CompletedRecordRetirementFiles.NoSidecars(directory)) return null;
            GuardPath(directory);
            if (File.Exists(directory))
                throw new IOException("Gift cleanup directory became a file; evidence retained.");
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) return null;
            }
            catch (DirectoryNotFoundException) { return null; }
            string folder = ProphecyOwnerEvidence.Folder(player);
            string retirementsFolder = Path.Combine(folder, "retirements");
            // A directory under retirements holds intent and result only; a delivery also holds
            // one proof per payload.
            bool retirement = Path.GetDirectoryName(directory) == retirementsFolder;
            string[] files;
            ProphecyPacket packet;
            if (retirement)
            {
                JObject intent = ReadRetirement(player, id);
                packet = ParsePacket((JObject)intent["packet"]);
                string resultPath = Path.Combine(directory, "result.json");
                if (!File.Exists(resultPath) || !JToken.DeepEquals(
                        ReadImmutable(resultPath), RetirementResult(intent)))
                    return null;
                files = new[] { Path.Combine(directory, "intent.json"), resultPath };
            }
            else
            {
                JObject intent = ReadIntent(directory, player.GetPlayerID(), id);
                packet = ParsePacket((JObject)intent["packet"],
                    checked((int)Integer(intent, "rules")));
                string resultPath = Path.Combine(directory, "result.json");
                if (!File.Exists(resultPath)
                    || !JToken.DeepEquals(ReadImmutable(resultPath),
                        Result(directory, intent))) return null;
                files = new[] { Path.Combine(directory, "intent.json"), resultPath }
                    .Concat(Enumerable.Range(0, packet.Payloads.Count)
                        .Select(index => ProofPath(directory, index))).ToArray();
            }
            // Frozen reward files for the packet are included, and the fence counts how many came
            // from the rewards folder so authorization can demand the same layout.
            files = files.Concat(
                ProphecyRewardFreezeEvidence.CompletedFiles(
                    folder, player.GetPlayerID(), packet)).ToArray();
            // The fence records character, progress revision, receipt, kind, item count and freeze
            // count. AuthorizeCompletedRetirement re-checks all of them before anything is
            // removed.
            return new CompletedRecordRetirementFiles.Candidate("gift", id,
                new JObject {
                    ["character"] = player.GetPlayerID(), ["revision"] = state.Revision,
                    ["receipt"] = receipt, ["retirement"] = retirement,
                    ["items"] = packet.Payloads.Count,
                    ["freeze"] = files.Count(path => Path.GetDirectoryName(path)
                        == Path.Combine(folder, "rewards"))
                }, files, new[] { directory });
        }

        /// <summary>
        /// Lazily yields every subdirectory of deliveries and then retirements; a missing folder
        /// yields nothing.
        /// </summary>
        private static IEnumerable<string> CompletedDirectories(Player player)
        {
            foreach (string portion in new[] { "deliveries", "retirements" })
            {
                string folder = Path.Combine(
                    ProphecyOwnerEvidence.Folder(player), portion);
                GuardPath(folder);
                if (Directory.Exists(folder))
                    foreach (string directory in Directory.EnumerateDirectories(folder))
                        yield return directory;
            }
        }

        /// <summary>
        /// Last check before a candidate's files are removed. The fence must be well-typed and for
        /// this character, with a revision no newer than current progress, and the packet must be
        /// neither the receipt's nor pending. The expected file list is rebuilt from the fence
        /// alone. The candidate must list exactly those paths, with no stray sidecars and nothing
        /// else in its directory. For example, a delivery with items 2 and freeze 2 means intent,
        /// result, published-00, published-01, rewards/&lt;id&gt;.json and its .bak.
        /// </summary>
        internal static bool AuthorizeCompletedRetirement(
            Player player, CompletedRecordRetirementFiles.Candidate candidate)
        {
            if (candidate.Kind != "gift" || !Hash(candidate.Id)
                || (long?)candidate.Fence["character"] != player.GetPlayerID()
                || candidate.Fence["revision"]?.Type != JTokenType.Integer
                || candidate.Fence["retirement"]?.Type != JTokenType.Boolean
                || candidate.Fence["items"]?.Type != JTokenType.Integer
                || candidate.Fence["freeze"]?.Type != JTokenType.Integer
                || !CompletionAuthority(player, out ProphecyProgress state,
                    out string receipt)
                || state.Revision < (long)candidate.Fence["revision"]
                || receipt.EndsWith(":" + candidate.Id, StringComparison.Ordinal)
                || state.Pending.Any(packet => packet.PacketId == candidate.Id))
                return false;
            int items = (int)candidate.Fence["items"];
            int freeze = (int)candidate.Fence["freeze"];
            // A delivery holds 1 to 10 items, and freeze counts of 0, 1 or 2 are the only layouts
            // accepted below.
            if (items is < 1 or > 10 || freeze is < 0 or > 2) return false;
            bool retirement = (bool)candidate.Fence["retirement"];
            string folder = ProphecyOwnerEvidence.Folder(player);
            string directory = Path.Combine(
                folder, retirement ? "retirements" : "deliveries", candidate.Id);
            var files = new List<string> {
                Path.Combine(directory, "intent.json"),
                Path.Combine(directory, "result.json")
            };
            if (!retirement)
                for (int index = 0; index < items; index++)
                    files.Add(ProofPath(directory, index));
            string frozen = Path.Combine(folder, "rewards", candidate.Id + ".json");
            if (freeze > 0) files.Add(frozen);
            if (freeze > 1) files.Add(frozen + ".bak");
            // A .tmp of the rewards file, or a reward or backup file beyond what freeze claims,
            // counts as a stray and refuses authorization.
            bool extraSidecar = files.Where(path =>
                    path != frozen && path != frozen + ".bak")
                .Any(path => !CompletedRecordRetirementFiles.NoSidecars(path))
                || File.Exists(frozen + ".tmp")
                || freeze == 0 && (File.Exists(frozen) || File.Exists(frozen + ".bak"))
                || freeze == 1 && File.Exists(frozen + ".bak");
            return CompletedRecordRetirementFiles.ExactPaths(candidate, files, new[] { directory })
                && CompletedRecordRetirementFiles.NoSidecars(directory)
                && !extraSidecar
                && (!Directory.Exists(directory) || !Directory
                    .EnumerateFileSystemEntries(directory)
                    .Any(path => !files.Contains(path, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Cleanup requires all of the following: the bound player in the current world; a
        /// validated checkpoint and a retirement checkpoint; nothing in flight; a non-empty receipt
        /// equal to the last verified one; reset not blocked; and that receipt's result matching
        /// rebuilt evidence. The out values are filled even when it returns false.
        /// </summary>
        private static bool CompletionAuthority(
            Player player, out ProphecyProgress state, out string receipt)
        {
            state = ProphecyService.Get(player);
            player.m_customData.TryGetValue(ReceiptKey, out receipt);
            return _owner == player && _character == player.GetPlayerID()
                && _world == CurrentWorld && _checkpointValidated
                && ProphecyService.RetirementCheckpointed(player)
                && !InFlight && _attempt == null
                && !string.IsNullOrEmpty(receipt)
                && receipt == _checkedReceipt
                && !ResetBlocked(player, state)
                && VerifiedCurrentResult(player, receipt);
        }

        /// <summary>
        /// "retired:" is 8 characters and "done:" is 5, and the remainder must be a hash. Returns
        /// false when result.json is missing; the readers throw on inconsistent evidence.
        /// </summary>
        private static bool VerifiedCurrentResult(Player player, string receipt)
        {
            bool retirement = receipt.StartsWith("retired:", StringComparison.Ordinal);
            if (!retirement && !receipt.StartsWith("done:", StringComparison.Ordinal))
                return false;
            string id = receipt.Substring(retirement ? 8 : 5);
            if (!Hash(id)) return false;
            string directory = retirement
                ? RetirementDirectory(player, id)
                : PacketDirectory(player, id);
            string result = Path.Combine(directory, "result.json");
            if (!File.Exists(result)) return false;
            JObject intent = retirement
                ? ReadRetirement(player, id)
                : ReadIntent(directory, player.GetPlayerID(), id);
            return JToken.DeepEquals(ReadImmutable(result),
                retirement ? RetirementResult(intent)
                    : Result(directory, intent));
        }

        /// <summary>
        /// Clears every static field, including the attempt and its effect, the archival, the
        /// cleanup scan and the blocked and discarded sets; files on disk are left as they are.
        /// </summary>
        internal static void Dispose()
        {
            CancelBeforeIntent();
            _retirement = null;
            _owner = null;
            _character = 0;
            _world = 0;
            _completedPublications?.Dispose();
            _completedPublications = null;
            _completedScanReceipt = null;
            _completedScanOwner = 0;
            _checkedReceipt = "";
            _checkpointValidated = false;
            _discardMarker = null;
            DiscardedPackets.Clear();
            BlockedPackets.Clear();
            _retryAt = 0f;
            Status = "";
        }

        /// <summary>
        /// Archival directory under retirements. Like PacketDirectory, it rejects malformed IDs and
        /// existing sidecars.
        /// </summary>
        private static string RetirementDirectory(Player player, string id)
        {
            if (!Hash(id)) throw new InvalidDataException("Unsafe gift retirement identity.");
            string path = Path.Combine(
                ProphecyOwnerEvidence.Folder(player), "retirements", id);
            GuardPath(path);
            Sidecars(path);
            return path;
        }

        /// <summary>
        /// Starts archiving a packet without delivering it. If archive evidence already exists, it
        /// is re-read. Otherwise the native progress string is taken from custom data, its copy of
        /// the packet must match the given one, and an intent holding the packet, its fingerprint
        /// and that whole string is written. The original pending JSON is then extracted so
        /// retirePacket can remove exactly that entry.
        /// </summary>
        private static void BeginRetirement(Player player, ProphecyPacket packet)
        {
            CancelBeforeIntent();
            string directory = RetirementDirectory(player, packet.PacketId);
            JObject intent;
            if (HasPublicationEvidence(directory))
                intent = ReadRetirement(player, packet.PacketId);
            else
            {
                if (!player.m_customData.TryGetValue(
                    "mellarel.beyond.prophecies.v1", out string nativeBefore))
                    throw new InvalidDataException("Missing native gift state for archival.");
                // Single throws if the native state holds no entry with this ID, or more than one.
                if (PacketFingerprint(ProphecyStateCodec.Read(
                        nativeBefore, out _).Pending
                    .Single(value => value.PacketId == packet.PacketId))
                    != PacketFingerprint(packet))
                    throw new InvalidDataException("Native archival packet changed.");
                intent = new JObject { ["schema"] = 1,
                    ["character"] = player.GetPlayerID(),
                    ["world"] = CurrentWorld,
                    ["packet"] = PacketDocument(packet),
                    ["fingerprint"] = PacketFingerprint(packet),
                    ["nativeBefore"] = nativeBefore,
                    ["disposition"] = "archived-without-replay-or-compensation" };
                WriteImmutable(Path.Combine(directory, "intent.json"), intent,
                    RetirementMaximum);
            }
            JObject originalPacket = OriginalRetirementPacket(intent);
            if (PacketFingerprint(ParsePacket((JObject)intent["packet"]))
                != PacketFingerprint(packet))
                throw new InvalidDataException("Archived gift differs from the pending packet.");
            _retirement = new Retirement(
                packet.PacketId, directory, intent, originalPacket);
        }

        /// <summary>
        /// The directory may hold only intent.json and result.json. The intent must have the exact
        /// field set, schema 1, this character, a non-zero world and the fixed disposition. Its
        /// packet must match the ID and fingerprint, and the embedded native state must still
        /// contain that packet with the same fingerprint.
        /// </summary>
        private static JObject ReadRetirement(Player player, string id)
        {
            string directory = RetirementDirectory(player, id);
            if (!Directory.Exists(directory)
                || Directory.EnumerateFileSystemEntries(directory).Any(path =>
                    Directory.Exists(path)
                    || Path.GetFileName(path) is not "intent.json"
                        and not "result.json"))
                throw new InvalidDataException(
                    "Interrupted or unknown gift retirement evidence retained.");
            JObject intent = ReadImmutable(Path.Combine(
                directory, "intent.json"), RetirementMaximum);
            Keys(intent, "schema", "character", "world", "packet",
                "fingerprint", "nativeBefore", "disposition");
            if (Integer(intent, "schema") != 1
                || Integer(intent, "character") != player.GetPlayerID()
                || Integer(intent, "world") == 0
                || Text(intent, "disposition")
                    != "archived-without-replay-or-compensation")
                throw new InvalidDataException("Unsupported gift retirement evidence.");
            var packet = ParsePacket(intent["packet"] as JObject
                ?? throw new InvalidDataException("Missing archived gift."));
            if (packet.PacketId != id || PacketFingerprint(packet)
                    != Text(intent, "fingerprint"))
                throw new InvalidDataException("Archived gift fingerprint differs.");
            if (PacketFingerprint(ProphecyStateCodec.Read(Text(intent, "nativeBefore"),
                out _).Pending.Single(value => value.PacketId == id))
                != PacketFingerprint(packet))
                throw new InvalidDataException(
                    "Archived native original differs from its gift.");
            return intent;
        }

        /// <summary>
        /// Returns a detached clone of the raw pending entry with this ID from the stored native
        /// state; Single throws on zero or several matches.
        /// </summary>
        private static JObject OriginalRetirementPacket(JObject intent)
        {
            ProphecyStateCodec.Read(Text(intent, "nativeBefore"), out JObject native);
            string id = Text((JObject)intent["packet"], "id");
            return (JObject)native["pending"].Single(
                value => value.Value<string>("id") == id).DeepClone();
        }

        /// <summary>
        /// Expected archival result. Unlike a delivery result it lists no proofs, only the intent
        /// digest and a retired receipt.
        /// </summary>
        private static JObject RetirementResult(JObject intent) =>
            new JObject { ["schema"] = 1,
                ["packet"] = intent["packet"]["id"].DeepClone(),
                ["character"] = intent["character"].DeepClone(),
                ["world"] = intent["world"].DeepClone(),
                ["intent"] = DocumentDigest(intent),
                ["receipt"] = "retired:" + Text((JObject)intent["packet"], "id") };

        /// <summary>
        /// Follows the same flow as Commit, but for an archival. With local authority, the packet
        /// is removed once and the result written. Otherwise nothing happens if the binding
        /// changed. After native removal it waits for server readiness; before native removal it
        /// defers to the server, or, if Defer declines, removes the packet locally and completes
        /// once the change is durable. A finished archival unblocks its packet and is logged.
        /// </summary>
        private static void CommitRetirement(
            Player player, Action<string, JObject> retirePacket)
        {
            Retirement attempt = _retirement;
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                if (!attempt.NativeCommitted)
                {
                    retirePacket(attempt.Id, attempt.OriginalPacket);
                    attempt.NativeCommitted = true;
                }
                WriteImmutable(Path.Combine(attempt.Directory, "result.json"),
                    RetirementResult(attempt.Intent));
                _checkedReceipt = "retired:" + attempt.Id;
                BlockedPackets.Remove(attempt.Id);
                _retirement = null;
                _retryAt = 0;
                Status = "";
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Archived blocked prophecy gift without replay or compensation: " + attempt.Id);
                return;
            }
            if (_owner != player || player != Player.m_localPlayer
                || _character != player.GetPlayerID() || _world != CurrentWorld)
                return;
            if (attempt.NativeCommitted && !ServerCharacterOperations.Ready(player))
                return;
            // When Defer accepts, the deferred action re-runs this method only if the same
            // archival is still current.
            if (!attempt.NativeCommitted && ServerCharacterOperations.Defer(
                player, "prophecy-gift-retirement", () =>
                {
                    if (_retirement == attempt)
                        CommitRetirement(player, retirePacket);
                })) return;
            if (attempt.CompletionQueued) return;
            if (!attempt.LocalCommitted)
            {
                retirePacket(attempt.Id, attempt.OriginalPacket);
                attempt.LocalCommitted = true;
            }
            attempt.CompletionQueued = true;
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (_retirement != attempt || _owner != player
                    || player != Player.m_localPlayer
                    || _character != player.GetPlayerID()
                    || _world != CurrentWorld) return;
                attempt.NativeCommitted = true;
                try
                {
                    WriteImmutable(Path.Combine(attempt.Directory, "result.json"),
                        RetirementResult(attempt.Intent));
                }
                catch
                {
                    // As in Commit, a failed write lets a later Tick queue completion again
                    // without calling retirePacket a second time.
                    attempt.CompletionQueued = false;
                    throw;
                }
                _checkedReceipt = "retired:" + attempt.Id;
                BlockedPackets.Remove(attempt.Id);
                _retirement = null;
                _retryAt = 0;
                Status = "";
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Archived blocked prophecy gift without replay or compensation: " + attempt.Id);
            });
        }

        /// <summary>
        /// Completes a retired receipt found at a checkpoint. The packet must be gone from pending
        /// and the archive intent must verify; the result is then written or confirmed, and the
        /// packet unblocked.
        /// </summary>
        private static void FinishRetirementReceipt(
            Player player, ProphecyProgress state, string receipt)
        {
            string id = receipt.Substring(8);
            if (!Hash(id) || state.Pending.Any(value => value.PacketId == id))
                throw new InvalidDataException(
                    "Native retirement receipt conflicts with pending gift state.");
            JObject intent = ReadRetirement(player, id);
            WriteImmutable(Path.Combine(
                RetirementDirectory(player, id), "result.json"),
                RetirementResult(intent));
            BlockedPackets.Remove(id);
        }

        /// <summary>
        /// A retired receipt blocks reset until its result.json exists and equals the rebuilt
        /// archival result; a receipt that conflicts with pending state throws.
        /// </summary>
        private static bool RetirementResetBlocked(
            Player player, ProphecyProgress state, string receipt)
        {
            string id = receipt.Substring(8);
            if (!Hash(id) || state.Pending.Any(value => value.PacketId == id))
                throw new InvalidDataException(
                    "Conflicting archived gift receipt; reset refused.");
            JObject intent = ReadRetirement(player, id);
            string result = Path.Combine(RetirementDirectory(player, id), "result.json");
            return !File.Exists(result) || !JToken.DeepEquals(
                ReadImmutable(result), RetirementResult(intent));
        }

        /// <summary>
        /// Archival state kept across frames; the three flags play the same roles as in Attempt.
        /// </summary>
        private sealed class Retirement
        {
            internal readonly string Id;
            internal readonly string Directory;
            internal readonly JObject Intent;
            internal readonly JObject OriginalPacket;
            internal bool NativeCommitted;
            internal bool LocalCommitted;
            internal bool CompletionQueued;

            internal Retirement(
                string id, string directory, JObject intent, JObject packet)
            {
                Id = id; Directory = directory; Intent = intent;
                OriginalPacket = packet;
            }
        }

        /// <summary>
        /// One delivery across frames. The packet, fingerprint, directory, character and world are
        /// fixed when the attempt is created. The flags record how far publication and commit have
        /// progressed, so a retry resumes at the right step.
        /// </summary>
        private sealed class Attempt
        {
            internal readonly ProphecyPacket Packet;
            internal readonly string Fingerprint;
            internal readonly string Directory;
            internal readonly long Character;
            internal readonly long World;
            internal readonly float ReadyAt;
            internal ProphecyGiftEffect Effect;
            internal bool PublicationStarted;
            internal bool PublishedAll;
            internal bool NativeCommitted;
            internal bool LocalCommitted;
            internal bool CompletionQueued;
            internal JObject Intent;
            internal JObject Result;

            internal Attempt(
                Player player, ProphecyPacket packet, string directory, Vector3 center)
            {
                Packet = packet;
                Fingerprint = ProphecyGiftDelivery.PacketFingerprint(packet);
                Directory = directory;
                Character = player.GetPlayerID();
                World = ProphecyGiftDelivery.CurrentWorld;
                // Publication may begin 1.2 seconds of unscaled time after creation, while the
                // arrival effect plays.
                ReadyAt = Time.unscaledTime + 1.2f;
                Effect = ProphecyGiftEffect.Begin(center);
            }

            /// <summary>
            /// Clears the field after disposing, so repeated calls dispose the effect once.
            /// </summary>
            internal void StopEffect()
            {
                Effect?.Dispose();
                Effect = null;
            }
        }
    }
}
