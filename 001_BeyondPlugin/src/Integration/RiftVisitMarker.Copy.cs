/*
 * Stores and validates a small JSON return marker in the local player's custom data, keyed per
 * world, recording where the character goes back after a Rift visit. Begin writes the marker, or
 * accepts an identical existing one, and then saves a checkpoint. TryRead parses and validates the
 * marker. Clear removes it only at the saved origin and puts it back if the checkpoint save
 * throws. Parsing is cached in static fields keyed on the player reference, world id, character id
 * and raw string, so unchanged data is not parsed again. Begin and Clear first call Owner, which
 * requires the loaded local player and a network instance.
 */
using System;
using System.Globalization;
using System.IO;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    /// <summary>Durable return evidence for an instanced Rift on character custom data.</summary>
    internal static class RiftVisitMarker
    {
        /// <summary>
        /// A stored marker must carry exactly this schema number, or it is treated as unreadable.
        /// </summary>
        private const int Schema = 1;
        /// <summary>
        /// Raw text longer than this is rejected before any JSON parsing.
        /// </summary>
        private const int MaximumLength = 2048;
        /// <summary>
        /// Cached key string and the world id it was built for; an empty string means not built
        /// yet.
        /// </summary>
        private static string _key = "";
        private static long _keyWorld;
        /// <summary>
        /// Read cache: the inputs of the last parse and its result, which is null when parsing
        /// failed.
        /// </summary>
        private static Player _readOwner;
        private static long _readWorld;
        private static long _readCharacter;
        private static string _readRaw;
        private static Record _readRecord;
        internal static string Key
        {
            get
            {
                // Reads ZNet.instance without a null check; Has and TryRead test it first through
                // short-circuit evaluation.
                long world = ZNet.instance.GetWorldUID();
                if (_key.Length == 0 || _keyWorld != world)
                {
                    // The world id is formatted with the invariant culture so the key is the same
                    // under any locale.
                    _key = "mellarel.beyond.rift.return." + world.ToString(CultureInfo.InvariantCulture);
                    _keyWorld = world;
                }
                return _key;
            }
        }

        internal static bool Has(Player player) =>
            player != null && ZNet.instance != null && player.m_customData.ContainsKey(Key);

        internal static bool TryRead(Player player, out Record record, out string reason)
        {
            record = null;
            reason = "No pending Astral Rift return marker.";
            // Only the local player's marker is read; any other player gets false.
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null
                || !player.m_customData.TryGetValue(Key, out var raw))
            {
                // The cache is dropped when there is no marker, so a later marker with the same
                // text is parsed again.
                ClearReadCache();
                return false;
            }
            // From here any false result carries this reason; TryRead never removes an invalid
            // marker.
            reason = "Astral Rift return evidence is unsupported or corrupt; it is retained for recovery.";
            long world = ZNet.instance.GetWorldUID();
            long character = player.GetPlayerID();
            if (!ReferenceEquals(_readOwner, player) || _readWorld != world || _readCharacter != character || _readRaw != raw)
            {
                _readOwner = player;
                _readWorld = world;
                _readCharacter = character;
                _readRaw = raw;
                // Cleared before Read so that an exception Read does not catch leaves a cached
                // null, and later calls with the same inputs report the marker as invalid.
                _readRecord = null;
                _readRecord = Read(raw, world, character);
            }
            // Outdoor is checked on every call, not cached, because it depends on live world
            // state.
            if (_readRecord == null || !Outdoor(_readRecord.Origin, _readRecord.Yaw)) return false;
            record = _readRecord;
            reason = "";
            return true;
        }

        private static void ClearReadCache()
        {
            _readOwner = null;
            _readWorld = _readCharacter = 0;
            _readRaw = null;
            _readRecord = null;
        }

        private static Record Read(string raw, long currentWorld, long currentCharacter)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaximumLength) return null;
            try
            {
                using (var sr = new StringReader(raw))
                using (var jr = new JsonTextReader(sr) { MaxDepth = 8, DateParseHandling = DateParseHandling.None })
                {
                    // Duplicate property names throw a JsonReaderException, which the catch below
                    // turns into null.
                    var o = JObject.Load(jr, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    // A successful extra Read means content follows the object, so the marker is
                    // rejected. The world and character must match the current ones, the character
                    // must be non-zero, run must be a string, and slot must be within 0 to 3.
                    if (jr.Read() || !Integer(o["schema"], out var schema) || schema != Schema
                        || !Integer(o["world"], out var world) || world != currentWorld
                        || !Integer(o["character"], out var character) || character == 0 || character != currentCharacter
                        || o["run"]?.Type != JTokenType.String || !ValidRun(o.Value<string>("run"))
                        || !Integer(o["slot"], out var slot) || slot < 0 || slot >= 4
                        || !(o["origin"] is JObject origin) || !Number(origin["x"], out var x)
                        || !Number(origin["y"], out var y) || !Number(origin["z"], out var z)
                        || !Number(o["yaw"], out var yaw))
                        return null;
                    var at = new Vector3(x, y, z);
                    long preview = 0;
                    // questPreview is optional and defaults to 0; if present it must be an integer
                    // from 1 to 3.
                    if (o["questPreview"] != null && (!Integer(o["questPreview"], out preview) || preview < 1 || preview > 3))
                        return null;
                    // The int casts cannot overflow because slot and preview were range-checked
                    // above.
                    return new Record(world, character, o.Value<string>("run"), (int)slot, at, yaw, (int)preview);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException
                || ex is OverflowException || ex is InvalidCastException)
            {
                return null;
            }
        }

        /// <summary>
        /// Records a Rift entry, or confirms that an identical pending entry exists, and saves a
        /// character checkpoint either way.
        /// </summary>
        internal static void Begin(Player player, string run, int slot, Vector3 origin, float yaw,
            int questPreview = 0)
        {
            Owner(player);
            // A checkpoint trial relaxes the player-position rule: the player is in the shared
            // trader hub, the visit chain marker is in the combat phase for this run, and its
            // origin lies within 0.01 of the given origin.
            bool checkpointTrial = SharedTraderHubSpace.Contains(player.transform.position)
                && VisitChainMarker.TryRead(player, out var checkpointVisit) && checkpointVisit.Phase == "combat"
                && checkpointVisit.Run == run && Vector3.Distance(checkpointVisit.Origin, origin) < 0.01f;
            // Outside a checkpoint trial, the player must also stand outdoors within 12 units of
            // the origin.
            if (questPreview < 0 || questPreview > 3 || !ValidRun(run) || slot < 0 || slot >= 4
                || !Outdoor(origin, yaw) || player.IsDead() || player.IsTeleporting()
                || (!checkpointTrial && (!Outdoor(player.transform.position, 0) || Vector3.Distance(player.transform.position, origin) > 12f)))
                throw new InvalidOperationException("Astral Rift entry needs a valid run and the owner's safe outdoor return position.");
            if (Has(player))
            {
                if (!TryRead(player, out var old, out var reason))
                    throw new InvalidOperationException(reason);
                // A pending marker must match in run, slot, preview, origin (within 0.01) and yaw
                // (within 0.01). For example, the same run with yaw off by 0.5 throws. A match is
                // not rewritten; only the checkpoint is saved again.
                if (old.Run != run || old.Slot != slot || old.QuestPreview != questPreview
                    || Vector3.Distance(old.Origin, origin) > 0.01f || Mathf.Abs(old.Yaw - yaw) > 0.01f)
                    throw new InvalidOperationException("An earlier Astral Rift return marker must be recovered before starting another visit.");
                BankCharacterCheckpoint.Save(player);
                return;
            }
            JObject o = new JObject {
                ["schema"] = Schema,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["character"] = player.GetPlayerID(),
                ["run"] = run,
                ["slot"] = slot,
                ["origin"] = new JObject { ["x"] = origin.x, ["y"] = origin.y, ["z"] = origin.z },
                ["yaw"] = yaw
            };
            // Omitted when zero, matching the reader's default of 0.
            if (questPreview > 0) o["questPreview"] = questPreview;
            player.m_customData[Key] = o.ToString(Formatting.None);
            BankCharacterCheckpoint.Save(player);
        }

        /// <summary>
        /// Removes the marker only for the same run, with the player alive, not teleporting and
        /// outdoors within 10 units of the saved origin.
        /// </summary>
        internal static void Clear(Player player, string run)
        {
            Owner(player);
            if (!TryRead(player, out var r, out var reason))
                throw new InvalidOperationException(reason);
            if (r.Run != run || player.IsDead() || player.IsTeleporting() || !Outdoor(player.transform.position, 0)
                || Vector3.Distance(player.transform.position, r.Origin) > 10f)
                throw new InvalidOperationException("Astral Rift return can be acknowledged only at this visit's saved outdoor origin.");
            // The key is captured once, so the rollback writes back under the same key.
            string key = Key;
            string old = player.m_customData[key];
            player.m_customData.Remove(key);
            // If the save throws, the old marker text is restored and the exception is rethrown,
            // so the marker is never lost without a saved checkpoint.
            try { BankCharacterCheckpoint.Save(player); }
            catch { player.m_customData[key] = old; throw; }
        }

        private static void Owner(Player player)
        {
            // A player id of 0 is rejected before the checkpoint hook runs.
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0 || ZNet.instance == null)
                throw new InvalidOperationException("Astral Rift return evidence belongs to the loaded local character and world.");
            ServerCharacterOperations.BeforeCheckpoint(player);
        }

        /// <summary>
        /// The point must form a valid portal anchor and lie outside the shared realm; a missing
        /// plugin or runtime counts as not a Beyond position.
        /// </summary>
        private static bool Outdoor(Vector3 point, float yaw) =>
            new Beyond.Core.PortalAnchor(point.x, point.y, point.z, yaw).Valid
                && !SharedRealmWorld.Contains(point) && BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(point) != true;

        /// <summary>
        /// Only the 32-hex-digit "N" GUID form is accepted, and the all-zero GUID is refused.
        /// </summary>
        private static bool ValidRun(string run) =>
            Guid.TryParseExact(run, "N", out var parsed) && parsed != Guid.Empty;

        private static bool Integer(JToken token, out long value)
        {
            value = 0;
            // Only integer tokens pass, so 1.0 is rejected as a slot or schema.
            if (token == null || token.Type != JTokenType.Integer) return false;
            value = token.Value<long>();
            return true;
        }

        private static bool Number(JToken token, out float value)
        {
            value = 0f;
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) return false;
            value = token.Value<float>();
            // Integer and float tokens both pass, but a value that becomes infinite as a float,
            // such as 1e300, is rejected.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Immutable snapshot of a parsed marker; TryRead hands out the cached instance, so callers
        /// share it.
        /// </summary>
        internal sealed class Record
        {
            internal readonly long World;
            internal readonly long Character;
            internal readonly string Run;
            internal readonly int Slot;
            internal readonly int QuestPreview;
            internal readonly Vector3 Origin;
            internal readonly float Yaw;
            internal Record(long world, long character, string run, int slot, Vector3 origin, float yaw,
                int questPreview = 0)
            { World = world; Character = character; Run = run; Slot = slot; Origin = origin;
                Yaw = yaw; QuestPreview = questPreview; }
        }
    }
}
