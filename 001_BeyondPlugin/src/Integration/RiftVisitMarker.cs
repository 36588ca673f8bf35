/*
 * Keeps a per-world Astral Rift return marker in the local player's custom data while a visit is
 * under way. Begin writes a compact JSON record of run, slot, outdoor origin, yaw and optional
 * quest preview, then saves a character checkpoint. TryRead parses the marker back under strict
 * schema and identity checks and caches the parse. Clear removes the marker only at the saved
 * origin and puts it back if the checkpoint save fails. Begin and Clear both go through Owner
 * first, which requires the loaded local character and calls
 * ServerCharacterOperations.BeforeCheckpoint.
 */
using System;
using System.Globalization;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class RiftVisitMarker
    {
        /// <summary>
        /// Immutable parsed form of a marker. QuestPreview is 0 when the JSON had no questPreview,
        /// otherwise 1 to 3.
        /// </summary>
        internal sealed class Record
        {
            internal readonly long World, Character;
            internal readonly string Run;
            internal readonly int Slot, QuestPreview;
            internal readonly Vector3 Origin;
            internal readonly float Yaw;
            internal Record(long world, long character, string run, int slot, Vector3 origin, float yaw, int questPreview = 0)
            { World = world; Character = character; Run = run; Slot = slot;
                Origin = origin; Yaw = yaw; QuestPreview = questPreview; }
        }
        private const int Schema = 1, MaximumLength = 2048;
        private static string _key = "";
        private static long _keyWorld;
        /// <summary>
        /// The key embeds the current world UID, so one character keeps a separate marker per
        /// world, and the key is rebuilt only when the UID changes. It reads ZNet.instance without
        /// a null check, so callers test that first, as Has does.
        /// </summary>
        internal static string Key
        {
            get
            {
                long world = ZNet.instance.GetWorldUID();
                if (_key.Length == 0 || _keyWorld != world)
                {
                    _key = "mellarel.beyond.rift.return." + world.ToString(CultureInfo.InvariantCulture);
                    _keyWorld = world;
                }
                return _key;
            }
        }
        internal static bool Has(Player player)
        {
            return player != null && ZNet.instance != null && player.m_customData.ContainsKey(Key);
        }

        /// <summary>
        /// Parse cache for TryRead. It is reused only while the owner reference, world UID,
        /// character ID and raw string all match the previous call.
        /// </summary>
        private static Player _readOwner;
        private static long _readWorld, _readCharacter;
        private static string _readRaw;
        private static Record _readRecord;

        internal static bool TryRead(Player player, out Record record, out string reason)
        {
            // The reason starts as the no-marker text and switches to the corrupt text once a
            // marker exists; it becomes empty only on success.
            record = null; reason = "No pending Astral Rift return marker.";
            string raw;
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null ||
                !player.m_customData.TryGetValue(Key, out raw))
            { ClearReadCache(); return false; }
            reason = "Astral Rift return evidence is unsupported or corrupt; it is retained for recovery.";
            long world = ZNet.instance.GetWorldUID();
            long character = player.GetPlayerID();
            if (!ReferenceEquals(_readOwner, player) || _readWorld != world || _readCharacter != character ||
                _readRaw != raw)
            {
                _readOwner = player;
                _readWorld = world;
                _readCharacter = character;
                _readRaw = raw;
                // Cleared before parsing, so if Read throws, no record from an earlier raw string
                // stays paired with the new cache key.
                _readRecord = null;
                _readRecord = Read(raw, world, character);
            }
            // Outdoor is rechecked on every call rather than cached because it depends on live
            // world state. A stored marker that fails is left in custom data.
            if (_readRecord == null || !Outdoor(_readRecord.Origin, _readRecord.Yaw)) return false;
            record = _readRecord;
            reason = ""; return true;
        }

        private static void ClearReadCache()
        {
            _readOwner = null;
            _readWorld = _readCharacter = 0L;
            _readRaw = null;
            _readRecord = null;
        }

        private static Record Read(string raw, long currentWorld, long currentCharacter)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaximumLength) return null;
            try
            {
                // The depth limit bounds nesting, and DateParseHandling.None keeps date-like
                // strings as strings. Duplicate property names raise a JsonException, which the
                // catch turns into null.
                using (var text = new StringReader(raw))
                using (var reader = new JsonTextReader(text)
                { MaxDepth = 8, DateParseHandling = DateParseHandling.None })
                {
                    JObject value = JObject.Load(reader, new JsonLoadSettings
                    { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    // Any further token after the object means trailing content, so the marker is
                    // rejected.
                    if (reader.Read()) return null;
                    long schema, world, character, slot;
                    // World and character must equal the current ones, and character must be
                    // nonzero. Run must be a string in ValidRun form, so a missing run fails. Slot
                    // must be 0 to 3.
                    if (!Integer(value["schema"], out schema) || schema != Schema ||
                        !Integer(value["world"], out world) || world != currentWorld ||
                        !Integer(value["character"], out character) || character == 0L ||
                        character != currentCharacter ||
                        (value["run"] != null && value["run"].Type != JTokenType.String) ||
                        !ValidRun(value.Value<string>("run")) ||
                        !Integer(value["slot"], out slot) || slot < 0L || slot >= 4L)
                        return null;
                    JObject origin = value["origin"] as JObject;
                    float x, y, z, yaw;
                    // Coordinates and yaw accept integer or float tokens, but must stay finite as
                    // floats.
                    if (origin == null || !Number(origin["x"], out x) || !Number(origin["y"], out y) ||
                        !Number(origin["z"], out z) || !Number(value["yaw"], out yaw)) return null;
                    var point = new Vector3(x, y, z);
                    long questPreview = 0L;
                    // questPreview is optional. When present it must be an integer 1 to 3,
                    // matching Begin, which writes it only when it is above zero.
                    if (value["questPreview"] != null &&
                        (!Integer(value["questPreview"], out questPreview) ||
                         questPreview < 1L || questPreview > 3L)) return null;
                    return new Record(world, character, value.Value<string>("run"), (int)slot,
                        point, yaw, (int)questPreview);
                }
            }
            catch (Exception exception) when (
                exception is JsonException || exception is FormatException ||
                exception is OverflowException || exception is InvalidCastException)
            { return null; }
        }

        internal static void Begin(Player player, string run, int slot, Vector3 origin, float yaw,
                                   int questPreview = 0)
        {
            Owner(player);
            // Covers entry from the shared trader hub. If the visit chain for the same run is in
            // its combat phase with an origin within 0.01 of this one, the player's own position
            // need not be outdoor or within 12 m of the origin.
            bool reserved = SharedTraderHubSpace.Contains(player.transform.position) &&
                            VisitChainMarker.TryRead(player, out VisitChainMarker.Record chain) &&
                            chain.Phase == "combat" && chain.Run == run &&
                            Vector3.Distance(chain.Origin, origin) < 0.01f;
            // These checks always apply: questPreview 0 to 3, a valid run, slot 0 to 3, an outdoor
            // origin, and a live player who is not teleporting.
            if (questPreview < 0 || questPreview > 3 || !ValidRun(run) || slot < 0 || slot >= 4 ||
                !Outdoor(origin, yaw) || player.IsDead() || player.IsTeleporting() ||
                (!reserved && (!Outdoor(player.transform.position, 0f) ||
                               Vector3.Distance(player.transform.position, origin) > 12f)))
                throw new InvalidOperationException(
                    "Astral Rift entry needs a valid run and the owner's safe outdoor return position.");
            // An existing marker makes Begin idempotent. An identical request, within 0.01 on
            // origin and yaw, only saves the checkpoint again. Any difference, or an unreadable
            // marker, throws instead of overwriting.
            if (Has(player))
            {
                Record existing; string reason;
                if (!TryRead(player, out existing, out reason)) throw new InvalidOperationException(reason);
                if (existing.Run != run || existing.Slot != slot || existing.QuestPreview != questPreview ||
                    Vector3.Distance(existing.Origin, origin) > 0.01f ||
                    Mathf.Abs(existing.Yaw - yaw) > 0.01f)
                    throw new InvalidOperationException(
                        "An earlier Astral Rift return marker must be recovered before starting another visit.");
                BankCharacterCheckpoint.Save(player);
                return;
            }
            var value = new JObject
            {
                ["schema"] = Schema,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["character"] = player.GetPlayerID(),
                ["run"] = run,
                ["slot"] = slot,
                ["origin"] = new JObject { ["x"] = origin.x, ["y"] = origin.y, ["z"] = origin.z },
                ["yaw"] = yaw
            };
            if (questPreview > 0) value["questPreview"] = questPreview;
            player.m_customData[Key] = value.ToString(Formatting.None);
            BankCharacterCheckpoint.Save(player);
        }

        internal static void Clear(Player player, string run)
        {
            Owner(player);
            Record record; string reason;
            if (!TryRead(player, out record, out reason)) throw new InvalidOperationException(reason);
            // Acknowledgement needs the same run and the live player outdoors within 10 m of the
            // saved origin, a tighter radius than the 12 m Begin allows.
            if (record.Run != run ||
                player.IsDead() || player.IsTeleporting() || !Outdoor(player.transform.position, 0f) ||
                Vector3.Distance(player.transform.position, record.Origin) > 10f)
                throw new InvalidOperationException(
                    "Astral Rift return can be acknowledged only at this visit's saved outdoor origin.");
            string key = Key; string old = player.m_customData[key];
            player.m_customData.Remove(key);
            // If the checkpoint save fails, the removed string is put back and the exception
            // rethrown, so the marker is not lost when the save does not complete.
            try { BankCharacterCheckpoint.Save(player); }
            catch { player.m_customData[key] = old; throw; }
        }

        private static void Owner(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0L ||
                ZNet.instance == null)
                throw new InvalidOperationException(
                    "Astral Rift return evidence belongs to the loaded local character and world.");
            ServerCharacterOperations.BeforeCheckpoint(player);
        }

        private static bool Outdoor(Vector3 point, float yaw)
        {
            // A point counts as outdoor only if it forms a valid PortalAnchor with the yaw and
            // lies neither in the shared realm world nor at a Beyond position. With no plugin
            // runtime, the Beyond test counts as false.
            return new PortalAnchor(point.x, point.y, point.z, yaw).Valid &&
                !SharedRealmWorld.Contains(point) &&
                !(BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(point) ?? false);
        }

        private static bool ValidRun(string run)
        {
            Guid parsed;
            // Accepts only the 32-hex-digit form without hyphens, and rejects Guid.Empty.
            return Guid.TryParseExact(run, "N", out parsed) && parsed != Guid.Empty;
        }

        private static bool Integer(JToken token, out long value)
        {
            value = 0L;
            // Only Integer tokens pass, so 1.0 or "1" is rejected even though either would
            // convert.
            if (token == null || token.Type != JTokenType.Integer) return false;
            value = token.Value<long>();
            return true;
        }

        private static bool Number(JToken token, out float value)
        {
            value = 0f;
            if (token == null || token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return false;
            value = token.Value<float>();
            // A double too large for float, such as 1e39, converts to infinity and is rejected
            // here.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
