/*
 * Applies Rift tier-clear grants once per world and event. Each grant is recorded as a receipt in
 * the player's custom data under Key, then the character save is committed. Receipts are kept
 * either in an ordered archive managed by RiftClearReceiptArchive or in a JSON object {schema:1,
 * receipts:{evidence:"hash:tier"}}. Pending tracks commits not yet confirmed durable. The passive
 * fields track one receipt written into custom data that is awaiting a native save; it is rolled
 * back if the local player or world changes first. Without local authority, work is deferred
 * through ServerCharacterOperations and later retried by calling Apply again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class RiftTierAward
    {
        /// <summary>
        /// Entries look like "playerId:world:eventId"; they are removed on durable confirmation or
        /// when the character is loaded from its native save.
        /// </summary>
        private static readonly HashSet<string> Pending = new HashSet<string>();
        internal const string Key = "mellarel.beyond.rift.tiers.v1";
        private static Player _passiveOwner;
        /// <summary>
        /// The staged raw value, the prior value (null means the key was absent), the world UID at
        /// staging, and whether a recovery commit has already been made for it.
        /// </summary>
        private static string _passiveRaw;
        private static string _passiveBefore;
        private static long _passiveWorld;
        private static bool _passiveRecoverySaved;

        /// <summary>
        /// The staged state is dropped when the local player or world changed, or when the observer
        /// no longer waits on the raw value. The prior value is restored only if the same local
        /// player still holds the staged raw. The method returns true only when this player owns a
        /// live staged value.
        /// </summary>
        internal static bool CheckpointPending(Player player)
        {
            long world = ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
            if (!ReferenceEquals(_passiveOwner, Player.m_localPlayer) || _passiveWorld != world ||
                (_passiveOwner != null && _passiveRaw != null &&
                 !NativeCharacterSaveObserver.Waiting(_passiveOwner, Key, _passiveRaw)))
            {
                if (ReferenceEquals(_passiveOwner, Player.m_localPlayer) && _passiveOwner != null &&
                    _passiveRaw != null && _passiveOwner.m_customData.TryGetValue(Key, out string current) &&
                    current == _passiveRaw)
                {
                    if (_passiveBefore == null) _passiveOwner.m_customData.Remove(Key);
                    else _passiveOwner.m_customData[Key] = _passiveBefore;
                }
                ClearPassive();
            }
            return ReferenceEquals(_passiveOwner, player) && _passiveRaw != null;
        }

        private static void ClearPassive()
        {
            _passiveOwner = null; _passiveRaw = null; _passiveBefore = null;
            _passiveWorld = 0; _passiveRecoverySaved = false;
        }

        internal static void NativeLoaded(Player player)
        {
            long character = player.GetPlayerID();
            // The trailing colon keeps id 12 from matching entries of player 123.
            string owned = character + ":"; Pending.RemoveWhere(pending => pending.StartsWith(owned, StringComparison.Ordinal));
            // A native load makes the staged value obsolete, whether it belongs to the same object
            // or to the same nonzero player id.
            if (ReferenceEquals(_passiveOwner, player) ||
                character != 0 && _passiveOwner != null && _passiveOwner.GetPlayerID() == character) ClearPassive();
        }

        /// <summary>
        /// Writes raw into custom data and registers a save observer. The observer clears the
        /// staging only if player, raw and world are unchanged when the save lands. If registration
        /// throws, the prior value is restored before rethrowing.
        /// </summary>
        internal static void StagePassive(Player player, string raw)
        {
            if (CheckpointPending(player))
                throw new InvalidOperationException("An earlier Rift tier receipt migration awaits an existing native save.");
            player.m_customData.TryGetValue(Key, out string before);
            long world = ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
            player.m_customData[Key] = raw; _passiveOwner = player; _passiveRaw = raw;
            _passiveBefore = before; _passiveWorld = world; _passiveRecoverySaved = false;
            try { NativeCharacterSaveObserver.Wait(player, Key, raw, () => { if (ReferenceEquals(_passiveOwner, player) && _passiveRaw == raw && _passiveWorld == world) ClearPassive(); }); }
            catch { if (before == null) player.m_customData.Remove(Key); else player.m_customData[Key] = before; ClearPassive(); throw; }
        }

        internal static bool HasPending(Player player)
        {
            string owned = player.GetPlayerID() + ":";
            foreach (string pending in Pending)
                if (pending.StartsWith(owned, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// With local authority the commit counts as durable at once; otherwise the Pending entry
        /// is removed only after AfterDurable fires.
        /// </summary>
        private static void CheckpointSucceeded(Player player, string pending)
        {
            if (ServerCharacterOperations.LocalAuthority(player)) { Pending.Remove(pending); return; }
            ServerCharacterOperations.AfterDurable(() => Pending.Remove(pending));
        }

        /// <summary>
        /// Returns true only when this call applied a tier unlock. Duplicates, deferrals, staged
        /// receipts and epoch mismatches return false, and malformed input throws.
        /// </summary>
        internal static bool Apply(Player player, long world, string run, string eventId,
                                   string hash, long checkpoint, int sourceTier,
                                   string epoch = "", string generation = "",
                                   long sequence = 0L, Action resume = null,
                                   bool recoveryCheckpoint = false)
        {
            // The run must be a 32-hex-digit GUID, the hash 64 characters long, and eventId
            // exactly the identity derived from run and checkpoint.
            if (player != Player.m_localPlayer || !Guid.TryParseExact(run, "N", out _) ||
                hash.Length != 64 || !RiftTierUnlockRules.AcceptsFrozenGrant(checkpoint, sourceTier) ||
                eventId != RiftBossRewardIdentity.For(run, checkpoint))
                throw new InvalidOperationException("Invalid Rift tier authorization.");
            if (RiftClearAward.HasPending(player))
                throw new InvalidOperationException("Combined Rift checkpoint needs recovery; no independent tier acknowledgement.");

            if (recoveryCheckpoint &&
                (generation.Length == 0 || sequence <= 0))
                throw new InvalidOperationException("Rift tier recovery requires an exact ordered checkpoint authorization.");
            // World 42 and event "e" give evidence "42:e"; the expected value pairs the hash with
            // the source tier, for example "abc…:3".
            string evidence = world.ToString(CultureInfo.InvariantCulture) + ":" + eventId;
            string expected = hash + ":" + sourceTier;
            // While a staged receipt is pending, only a recovery call does anything. It commits
            // once per staging, when the archive helper returns null for the staged value. If the
            // commit fails, the flag resets only if the staging is unchanged.
            if (CheckpointPending(player))
            {
                if (recoveryCheckpoint && !_passiveRecoverySaved && _passiveRaw != null &&
                    RiftClearReceiptArchive.PrepareOrdered(_passiveRaw, world, generation, sequence,
                        evidence, expected, out bool passiveDuplicate) == null)
                {
                    if (NotAuthority()) return false;
                    string savedPassive = _passiveRaw; _passiveRecoverySaved = true;
                    try { CharacterSave.Commit(player); } catch { if (ReferenceEquals(_passiveOwner, player) && _passiveRaw == savedPassive) _passiveRecoverySaved = false; throw; }
                }
                return false;
            }
            string pendingIdentity = player.GetPlayerID() + ":" + evidence;

            // A generation or sequence selects the ordered archive instead of the JSON receipts.
            if (generation.Length != 0 || sequence != 0)
            {
                player.m_customData.TryGetValue(Key, out string rawReceipts);
                string ordered = RiftClearReceiptArchive.PrepareOrdered(rawReceipts, world,
                    generation, sequence, evidence, expected, out bool duplicate);
                // No new archive value: if an earlier commit for this identity is still pending,
                // the commit is retried.
                if (ordered == null)
                {
                    if (Pending.Contains(pendingIdentity))
                    {
                        if (NotAuthority()) return false;
                        CharacterSave.Commit(player); CheckpointSucceeded(player, pendingIdentity);
                    }
                    return false;
                }
                CharacterAccount progressed = CharacterSave.Get(player);
                // A fresh, non-recovery receipt is only staged for the next native save; no unlock
                // happens here.
                if (!duplicate && !recoveryCheckpoint) { StagePassive(player, ordered); return false; }
                bool accepted = RiftRewardRecoveryRules.AcceptsProgress(epoch, progressed);
                if (NotAuthority()) return false;
                // Short-circuiting means the tier clear is applied only for a duplicate whose
                // epoch progress is accepted.
                bool result = duplicate && accepted && progressed.WithRiftTierClear(sourceTier);
                // The identity is added before the commit, so a failed commit leaves it pending
                // for a later retry.
                player.m_customData[Key] = ordered; Pending.Add(pendingIdentity);
                CharacterSave.Commit(player); CheckpointSucceeded(player, pendingIdentity);
                return result;
            }
            JObject root;
            if (player.m_customData.TryGetValue(Key, out string rawEntries))
            {
                // Stored text over 1048576 characters is refused without being parsed, and the
                // data is left in place.
                if (rawEntries.Length > 1048576)
                    throw new InvalidDataException("Rift tier receipts exceed their bound; retained.");
                using (var text = new StringReader(rawEntries))
                using (var reader = new JsonTextReader(text)
                {
                    MaxDepth = 8,
                    DateParseHandling = DateParseHandling.None
                })
                {
                    root = JObject.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    // Trailing content after the root object, a non-integer or non-1 schema, or a
                    // receipts value that is not an object is rejected.
                    if (reader.Read() || root["schema"]?.Type != JTokenType.Integer ||
                        root.Value<int>("schema") != 1 || !(root["receipts"] is JObject))
                        throw new InvalidDataException("Unsupported Rift tier receipts; retained.");
                }
            }
            else root = new JObject { ["schema"] = 1, ["receipts"] = new JObject() };
            var receipts = (JObject)root["receipts"];
            // An existing receipt must equal the expected value exactly. A match is a duplicate
            // that only retries any pending commit.
            if (receipts[evidence] != null)
            {
                if (receipts[evidence]?.Type != JTokenType.String ||
                    receipts.Value<string>(evidence) != expected)
                    throw new InvalidDataException("Conflicting Rift tier receipt; retained.");
                if (Pending.Contains(pendingIdentity))
                {
                    if (NotAuthority()) return false;
                    CharacterSave.Commit(player); CheckpointSucceeded(player, pendingIdentity);
                }
                return false;
            }
            CharacterAccount current = CharacterSave.Get(player);
            // An empty epoch is rejected once the account is fully reset; otherwise it must equal
            // the account's current epoch.
            if (epoch.Length == 0 ? current.fullReset : epoch != current.epoch)
                return false;
            if (receipts.Count >= 8192)
                throw new InvalidDataException("Rift tier receipt archive is full; retained.");
            // Authority is checked before anything is mutated, so a deferred call repeats all
            // validation when it runs.
            if (NotAuthority()) return false;
            bool unlocked = current.WithRiftTierClear(sourceTier);
            receipts[evidence] = expected;
            player.m_customData[Key] = root.ToString(Formatting.None);
            Pending.Add(pendingIdentity);
            CharacterSave.Commit(player);
            CheckpointSucceeded(player, pendingIdentity);
            return unlocked;

            // True when authority is remote and Defer accepts the work. The retry is the given
            // resume or a fresh Apply with the same arguments. When Defer returns false, execution
            // continues locally.
            bool NotAuthority() =>
                !ServerCharacterOperations.LocalAuthority(player) &&
                ServerCharacterOperations.Defer(player, "rift-tier",
                    resume ?? (() => Apply(player, world, run, eventId, hash, checkpoint,
                        sourceTier, epoch, generation, sequence,
                        recoveryCheckpoint: recoveryCheckpoint)));
        }
    }
}
