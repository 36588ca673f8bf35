/*
 * Encodes and strictly decodes chat packets as compact UTF-8 JSON. It also coordinates Steam
 * lobby-list searches so that tagged chat lobbies are found without the game's own matchmaking
 * handling them. Decoding walks the JSON tokens by hand and rejects oversized input, duplicate or
 * "$" keys, unexpected fields and legacy history messages. The isolation object installs Harmony
 * prefixes on the game's matchmaking and on Steam's lobby-list calls. Static hooks reach the
 * single live instance through a static field. Through these hooks, searches made by other code
 * pause chat searches, and known chat lobbies, held memberships and recently left rooms are hidden
 * from the native code.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Beyond.Plugin.Integration
{
    internal static class GlobalChatSteamCodec
    {
        /// <summary>
        /// Bounds both the encoded output and the byte count that Decode accepts.
        /// </summary>
        internal const int PayloadLimit = 2400;
        /// <summary>
        /// No BOM is written, and throwOnInvalidBytes makes malformed UTF-8 raise
        /// DecoderFallbackException, which Decode catches.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 5, MissingMemberHandling = MissingMemberHandling.Error, DateParseHandling = DateParseHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, ContractResolver = new DefaultContractResolver(), Converters = new List<JsonConverter>(), Culture = CultureInfo.InvariantCulture };
        /// <summary>
        /// Requires the hyphen-free "N" form: 32 hex digits pass, while the 36-character hyphenated
        /// form fails the length check.
        /// </summary>
        internal static bool GuidId(string id) { return id != null && id.Length == 32 && Guid.TryParseExact(id, "N", out Guid _); }
        internal static byte[] Encode(GlobalChatPacket packet)
        {
            byte[] bytes;
            using (var text = new StringWriter(CultureInfo.InvariantCulture)) { using (var json = new JsonTextWriter(text) { Formatting = Formatting.None }) { JsonSerializer.Create(Settings).Serialize(json, packet, typeof(GlobalChatPacket)); } bytes = Utf8.GetBytes(text.ToString()); }
            // Oversized packets yield null rather than a truncated payload, so callers must handle
            // null.
            return bytes.Length <= PayloadLimit ? bytes : null;
        }
        internal static GlobalChatPacket Decode(byte[] bytes, int count) { bool ignored; return Decode(bytes, count, out ignored); }
        internal static GlobalChatPacket Decode(byte[] bytes, int count, out bool ignoredLegacyHistory)
        {
            ignoredLegacyHistory = false;
            // Fewer than 2 bytes cannot hold even "{}", and count may not exceed the buffer.
            if (count < 2 || count > PayloadLimit || count > bytes.Length) return null;
            // After the object, a further Read must return false, so trailing content such as a
            // second object rejects the packet; then the version, kind, id, name and text are all
            // checked.
            try { using (var text = new StringReader(Utf8.GetString(bytes, 0, count))) using (var reader = Reader(text)) { if (!reader.Read()) return null; var packet = ReadTextObject(reader, out ignoredLegacyHistory); return packet != null && !reader.Read() && packet.V == 1 && packet.Kind == "text" && GuidId(packet.Id) && ValidName(packet.Name) && GlobalChatPolicy.ValidText(packet.Text) ? packet : null; } }
            catch (Exception error) when (error is JsonException || error is DecoderFallbackException || error is InvalidOperationException || error is ArgumentException) { ignoredLegacyHistory = false; return null; }
        }
        private static JsonTextReader Reader(TextReader text)
        {
            var reader = new JsonTextReader(text) { MaxDepth = 5, DateParseHandling = DateParseHandling.None };
            // Lets the reader hand back a second top-level value, so Decode's trailing Read check
            // can see it.
            reader.SupportMultipleContent = true; return reader;
        }
        private static GlobalChatPacket ReadTextObject(JsonTextReader reader, out bool ignoredLegacyHistory)
        {
            ignoredLegacyHistory = false;
            if (reader.TokenType != JsonToken.StartObject) return null;
            // Keys compare case-insensitively, so "id" followed by "ID" counts as a duplicate and
            // fails names.Add.
            var packet = new GlobalChatPacket(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read()) {
                if (reader.TokenType == JsonToken.EndObject) return packet; string key;
                if (reader.TokenType != JsonToken.PropertyName || (key = reader.Value as string) == null || key.StartsWith("$", StringComparison.Ordinal) || !names.Add(key) || !reader.Read()) return null;
                string upper = key.ToUpperInvariant();
                if (upper == "KIND" || upper == "ID" || upper == "NAME" || upper == "TEXT") {
                    if (reader.TokenType != JsonToken.String || !(reader.Value is string text)) return null;
                    // History kinds set the out flag, so callers can tell a skipped legacy message
                    // from malformed input.
                    if (upper == "KIND") { if (text == "history" || text == "history-request") { ignoredLegacyHistory = true; return null; } packet.Kind = text; }
                    else if (upper == "ID") packet.Id = text; else if (upper == "NAME") packet.Name = text; else packet.Text = text;
                }
                else if (upper == "V") { if (reader.TokenType != JsonToken.Integer || !int.TryParse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return null; packet.V = value; }
                else if (upper == "TO" || upper == "INDEX" || upper == "TOTAL") { if (reader.TokenType != JsonToken.Integer || !ulong.TryParse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out ulong value) || value != 0) return null; }
                else if (upper == "NONCE") { if (reader.TokenType != JsonToken.String || ((string)reader.Value).Length != 0) return null; }
                else if (upper != "ROWS" || reader.TokenType != JsonToken.StartArray) return null;
                else reader.Skip();
            }
            // Input ending before EndObject is treated as truncated.
            return null;
        }
        /// <summary>
        /// The name must be 1 to 64 characters and come back unchanged from GlobalChatPolicy.Plain
        /// with a limit of 32.
        /// </summary>
        private static bool ValidName(string name) { return name != null && name.Length > 0 && name.Length <= 64 && GlobalChatPolicy.Plain(name, 32) == name; }
    }

    internal sealed class GlobalChatSteamIsolation : IDisposable
    {
        /// <summary>
        /// Static link used by the Harmony hooks; it is set in the constructor before patching and
        /// cleared by Dispose.
        /// </summary>
        private static GlobalChatSteamIsolation _active;
        internal const string Key = "beyond_chat_protocol", Protocol = "1", ChannelKey = "beyond_chat_channel", Channel = "english";
        /// <summary>
        /// DepartureLimit caps both the known-room queue and the departing map;
        /// KnownValidationSeconds is how long a known room is trusted before its lobby data is
        /// rechecked.
        /// </summary>
        private const int MembershipLimit = 2, DepartureLimit = 256; private const double DepartureSeconds = 60, KnownValidationSeconds = 1;
        private readonly Harmony _patches = new Harmony("example.beyond.global-chat");
        /// <summary>
        /// These three collections are kept in step, with the queue giving oldest-first eviction
        /// order.
        /// </summary>
        private readonly HashSet<ulong> _known = new HashSet<ulong>(); private readonly Queue<ulong> _knownOrder = new Queue<ulong>(); private readonly Dictionary<ulong, double> _knownUntil = new Dictionary<ulong, double>();
        private readonly HashSet<ulong> _memberships = new HashSet<ulong>(); private readonly Dictionary<ulong, double> _departing = new Dictionary<ulong, double>();
        private readonly System.Reflection.FieldInfo _nativePending, _nativeCall;
        /// <summary>
        /// _foreignFilters is set when other code adds lobby filters and is cleared once that
        /// code's request starts.
        /// </summary>
        private SteamAPICall_t _foreignCall = SteamAPICall_t.Invalid; private double _quietUntil; private bool _foreignFilters;
        internal bool Failed { get; private set; } internal ulong PinnedRoom { get; set; }
        internal System.Action ForeignSearch;
        /// <summary>
        /// Seconds from the monotonic Stopwatch, so deadlines are unaffected by wall-clock changes.
        /// </summary>
        private static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
        /// <summary>
        /// True only during Search, so the hooks ignore this class's own filter and request calls.
        /// </summary>
        private bool _own;
        internal GlobalChatSteamIsolation()
        {
            _nativePending = AccessTools.Field(typeof(ZSteamMatchmaking), "m_refreshingPublicGames") ?? throw new MissingFieldException("Native lobby pending flag changed.");
            _nativeCall = AccessTools.Field(typeof(ZSteamMatchmaking), "m_lobbyMatchList") ?? throw new MissingFieldException("Native lobby CallResult changed.");
            // Field types are verified before any patching, so a changed game layout fails at
            // construction.
            if (_nativePending.FieldType != typeof(bool) || _nativeCall.FieldType != typeof(CallResult<LobbyMatchList_t>)) throw new NotSupportedException("Native matchmaking coordination changed.");
            if (_active != null) throw new InvalidOperationException("Chat coordination already exists."); _active = this;
            // Every AddRequestLobbyList overload gets FilterStarting; if any patch fails, Dispose
            // unpatches and clears _active before rethrowing.
            try { Patch(typeof(ZSteamMatchmaking), "RequestPublicLobbies", Type.EmptyTypes, "NativeRequest", null); Patch(typeof(ZSteamMatchmaking), "OnLobbyDataUpdate", new[] { typeof(LobbyDataUpdate_t) }, "LobbyData", null); Patch(typeof(ZSteamMatchmaking), "QueueLobbyJoin", new[] { typeof(CSteamID) }, "QueueJoin", null); Patch(typeof(ZSteamMatchmaking), "GetLobbyServerData", new[] { typeof(CSteamID) }, "ServerDataForLobby", null); Patch(typeof(SteamMatchmaking), "RequestLobbyList", Type.EmptyTypes, "SearchStarting", "SearchStarted"); foreach (MethodInfo method in typeof(SteamMatchmaking).GetMethods(BindingFlags.Public | BindingFlags.Static)) if (method.Name.StartsWith("AddRequestLobbyList", StringComparison.Ordinal)) _patches.Patch(method, Hook("FilterStarting"), null); }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Priority.First makes these prefixes run ahead of other prefixes on the same method.
        /// </summary>
        private static HarmonyMethod Hook(string name) { return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(GlobalChatSteamIsolation), name)) { priority = Priority.First }; }
        private void Patch(Type type, string name, Type[] args, string prefix, string postfix)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
            _patches.Patch(method, Hook(prefix), postfix == null ? null : Hook(postfix));
        }
        internal bool CanSearch()
        {
            if (Failed || _foreignFilters || Now < _quietUntil || ZSteamMatchmaking.instance == null) return false;
            try { object matchmaking = ZSteamMatchmaking.instance; if ((bool)_nativePending.GetValue(matchmaking) || (_nativeCall.GetValue(matchmaking) as CallResult<LobbyMatchList_t>)?.IsActive() == true) return false;
                // A finished foreign call is cleared, but this check still returns false and waits
                // KnownValidationSeconds before searching.
                if (_foreignCall != SteamAPICall_t.Invalid) { if (!SteamUtils.IsAPICallCompleted(_foreignCall, out _)) return false; _foreignCall = SteamAPICall_t.Invalid; _quietUntil = Now + KnownValidationSeconds; return false; }
                // Any reflection or Steam error sets Failed, and nothing here resets it.
                return true; } catch { Failed = true; return false; }
        }
        internal SteamAPICall_t Search()
        {
            if (!CanSearch()) return SteamAPICall_t.Invalid;
            // Steam applies pending filters to the next RequestLobbyList, so all four are added
            // immediately before it while _own hides them from the hooks.
            _own = true; try { SteamMatchmaking.AddRequestLobbyListStringFilter(Key, Protocol, ELobbyComparison.k_ELobbyComparisonEqual); SteamMatchmaking.AddRequestLobbyListStringFilter(ChannelKey, Channel, ELobbyComparison.k_ELobbyComparisonEqual); SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide); SteamMatchmaking.AddRequestLobbyListResultCountFilter(50); return SteamMatchmaking.RequestLobbyList(); }
            finally { _own = false; }
        }
        internal void Remember(ulong id)
        {
            // The deadline is refreshed even when the id is already known.
            if (id == 0) return; _knownUntil[id] = Now + KnownValidationSeconds;
            if (!_known.Add(id)) return; _knownOrder.Enqueue(id);
            // Past 256 entries, the oldest ids are dropped from all three collections.
            while (_knownOrder.Count > DepartureLimit) { ulong evicted = _knownOrder.Dequeue(); _known.Remove(evicted); _knownUntil.Remove(evicted); }
        }
        internal void Forget(ulong id)
        {
            if (id == 0) return; _known.Remove(id); _knownUntil.Remove(id);
            // Rotates the whole queue once, re-enqueueing every id except the forgotten one.
            for (int left = _knownOrder.Count; left > 0; left--) { ulong current = _knownOrder.Dequeue(); if (current != id) _knownOrder.Enqueue(current); }
        }
        internal bool ProtectMembership(ulong id)
        {
            // At most two rooms are protected; re-protecting a room already held always succeeds
            // and cancels its departure.
            if (id == 0 || (!_memberships.Contains(id) && _memberships.Count >= MembershipLimit)) return false;
            _memberships.Add(id); _departing.Remove(id); return true;
        }
        internal void ReleaseMembership(ulong id)
        {
            if (id == 0) return; _memberships.Remove(id); if (PinnedRoom == id) PinnedRoom = 0;
            // When the map is full and the id is new, the entry with the earliest deadline is
            // evicted.
            if (!_departing.ContainsKey(id) && _departing.Count >= DepartureLimit) { ulong evict = 0; double oldest = double.MaxValue; foreach (var entry in _departing) if (entry.Value < oldest) { evict = entry.Key; oldest = entry.Value; } _departing.Remove(evict); }
            _departing[id] = Now + DepartureSeconds;
        }
        private bool MembershipProtected(ulong id)
        {
            if (_memberships.Contains(id) || PinnedRoom == id) return true;
            // Expired departures are removed lazily here.
            if (!_departing.TryGetValue(id, out double until)) return false; if (Now < until) return true;
            _departing.Remove(id); return false;
        }
        internal bool IsChat(ulong id) { if (!CompatibleRoom(id)) { Forget(id); return false; } Remember(id); return true; }
        internal bool CompatibleRoom(ulong id)
        {
            if (id == 0) return false; CSteamID room = new CSteamID(id);
            UInt32 serverIP; UInt16 serverPort; CSteamID server;
            // A room qualifies only with both tags, a member limit of 250, and no game server
            // attached to the lobby.
            if (SteamMatchmaking.GetLobbyData(room, Key) != Protocol || SteamMatchmaking.GetLobbyData(room, ChannelKey) != Channel || SteamMatchmaking.GetLobbyMemberLimit(room) != 250 || SteamMatchmaking.GetLobbyGameServer(room, out serverIP, out serverPort, out server)) return false;
            return true;
        }
        private static void NativeRequest() { ObserveForeign(false); }
        private static void FilterStarting() { ObserveForeign(true); }
        private static void ObserveForeign(bool filters)
        {
            var active = _active; if (active == null || active._own) return;
            // Foreign activity pauses chat searches for 2 seconds and notifies ForeignSearch; a
            // throwing callback sets Failed.
            try { if (filters) active._foreignFilters = true; active._quietUntil = Now + 2; active.ForeignSearch?.Invoke(); }
            catch { active.Failed = true; }
        }
        private static void SearchStarting() { ObserveForeign(false); }
        /// <summary>
        /// Postfix that records the foreign request's handle so CanSearch waits for it; its filters
        /// are consumed by that request.
        /// </summary>
        private static void SearchStarted(SteamAPICall_t __result)
        { var active = _active; if (active == null || active._own) return; active._foreignCall = __result; active._foreignFilters = false; }
        /// <summary>
        /// Returning false skips the native handler for chat lobbies.
        /// </summary>
        private static bool LobbyData(LobbyDataUpdate_t data) { return !Known(data.m_ulSteamIDLobby); }
        private static bool QueueJoin(CSteamID lobbyID) { return !Known(lobbyID.m_SteamID); }
        /// <summary>
        /// Chat lobbies report ServerData.None without running the native lookup.
        /// </summary>
        private static bool ServerDataForLobby(CSteamID lobbyID, ref ServerData __result) { if (!Known(lobbyID.m_SteamID)) return true; __result = ServerData.None; return false; }
        private static bool Known(ulong id)
        {
            // Protected rooms are hidden first; after that, only ids already known can be hidden.
            var active = _active; if (id == 0 || active == null) return false; if (active.MembershipProtected(id)) return true;
            // Once Failed, known rooms stay hidden without querying Steam again.
            if (!active._known.Contains(id)) return false; if (active.Failed) return true;
            if (active._knownUntil.TryGetValue(id, out double until) && Now < until) return true;
            // After the validation window, the lobby data is rechecked, and rooms that no longer
            // match are forgotten and passed through.
            try { return active.IsChat(id); }
            catch { active.Failed = true; return true; }
        }
        /// <summary>
        /// The static link is cleared only if it still points here, and ForeignSearch is dropped
        /// even if unpatching throws.
        /// </summary>
        public void Dispose() { try { _patches.UnpatchSelf(); } finally { if (ReferenceEquals(_active, this)) _active = null; ForeignSearch = null; } }
    }
}
