/*
 * Runs membership in a shared Steam lobby chat from a periodic Tick that receives eligibility,
 * display name, world and character. Tick resets on a world or character change, re-checks the
 * current room every five seconds, and starts lobby searches whose results either pick a room to
 * Join or, after a second empty search, Create one; both paths end in Enter. A generation counter,
 * bumped by Stop, by becoming eligible and by membership timeouts, makes late Steam results stale,
 * and a 35-second deadline switches an unfinished create or join to direct polling. Incoming
 * entries reach OnChat, are throttled per frame and per sender, and are kept in a list capped at
 * 100. Revision increments on each visible change; after Fail nothing in the shown code restarts
 * chat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Beyond.Core;
using BepInEx.Configuration;
using BepInEx.Logging;
using Steamworks;
using Newtonsoft.Json;

namespace Beyond.Plugin.Integration;

internal sealed class GlobalChatService : IDisposable
{
    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<bool> _availableOutside;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Created on the first eligible online Tick and disposed only once no create or join is
    /// pending.
    /// </summary>
    private GlobalChatSteamIsolation _isolation;
    private Callback<LobbyChatMsg_t> _chat;
    private CallResult<LobbyMatchList_t> _search;
    private CallResult<LobbyCreated_t> _create;
    private CallResult<LobbyEnter_t> _join;
    private CSteamID _room;
    /// <summary>
    /// Survives Stop so Enter can add a room-changed notice; cleared on session change and Dispose.
    /// </summary>
    private ulong _lastRoom;
    /// <summary>
    /// Callbacks capture this value and ignore or leave their result when it has changed since they
    /// started.
    /// </summary>
    private int _generation;
    private bool _eligible, _disposed, _unavailable, _controlsReady, _startupDisabled;
    /// <summary>
    /// Set when a create or join passes its deadline; while set with no room, Tick starts nothing
    /// new and the call is polled until CompleteMembership clears it.
    /// </summary>
    private bool _membershipExpired;
    private bool _searchPending, _createPending, _joinPending, _searchedEmpty;
    private double _nextSearch, _searchDeadline, _membershipDeadline, _nextMembershipPoll;
    /// <summary>
    /// Polls the outstanding Steam call handle; set by Create and Join, cleared by
    /// CompleteMembership.
    /// </summary>
    private Action _pollMembership;
    /// <summary>
    /// Monotonic seconds, e.g. 30,000,000 ticks at a frequency of 10,000,000 give 3.0.
    /// </summary>
    internal static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    private double _nextPoll, _lastMove;
    /// <summary>
    /// A change in either value makes Tick stop chat and drop all messages.
    /// </summary>
    private long _sessionWorld, _sessionCharacter;
    /// <summary>
    /// Per-frame receive budget used by OnChat; reset whenever the Unity frame count changes.
    /// </summary>
    private int _frame, _frameReceived;
    private double _frameWork;
    /// <summary>
    /// Set while one entry is being read, so a re-entrant OnChat returns immediately.
    /// </summary>
    private bool _receiving;

    internal GlobalChatService(ConfigFile config, ManualLogSource log)
    {
        _enabled = config.Bind("01 - Chat", "Enabled", true, "Automatically join shared English Steam chat in Beyond's trader realm, numbered floors or Astral Rifts (T0-10). Beyond cannot check a discovered room's Steam visibility; joining may change your game's Steam lobby. Members can see your Steam identity. Locally received messages and mutes stay in memory; no shared history is accepted.");
        // Read once here; only SetEnabled clears it, so the stored Enabled value is left
        // untouched.
        _startupDisabled = config.Bind("01 - Chat", "Start with chat disabled", false, "Start each game launch with chat disabled, overriding the remembered Enabled preference without erasing it. You can enable chat manually for the session. Changing character, world or server does not disable it again. Changes to this option take effect next game launch.").Value;
        _availableOutside = config.Bind("01 - Chat", "Available outside Beyond", false, "Also keep chat available in ordinary worlds, not only in Beyond's trader realm, numbered floors or Astral Rifts.");
        _log = log;
    }

    public bool Enabled => !_startupDisabled && _enabled.Value;

    /// <summary>The menu's "Beyond chat: Always" setting.</summary>
    public bool AvailableOutsideBeyond => _availableOutside.Value;

    public void ToggleAvailability() => _availableOutside.Value = !_availableOutside.Value;

    /// <summary>
    /// Inside Beyond the host's access decides; outside it, chat needs the "Always" setting and a
    /// living local character in a loaded world.
    /// </summary>
    public bool CanParticipate(bool beyondAccess, bool localWorld) => beyondAccess || (AvailableOutsideBeyond && localWorld);
    public bool Connected => _room != CSteamID.Nil && _eligible && Enabled && _controlsReady && !_unavailable;
    public string Status { get; private set; } = L.Wire("Available in the trader realm, numbered floors or Astral Rifts (T0-10).");
    /// <summary>
    /// Shows the lobby id's last six decimal digits, zero-padded: id 109775241234567890 gives
    /// "English · 567890", an id ending in 000042 gives "000042".
    /// </summary>
    public string RoomName => _room == CSteamID.Nil ? "Beyond Global — English" : "English · " + (_room.m_SteamID % 1000000).ToString("D6", CultureInfo.InvariantCulture);
    public int MemberCount { get; private set; }
    /// <summary>
    /// Incremented on every change to messages, status, members, mutes or settings.
    /// </summary>
    public int Revision { get; private set; }
    public IReadOnlyList<GlobalChatEntry> Messages => _messages;
    public bool IsComposing { get; set; }
    private readonly List<GlobalChatEntry> _messages = new();
    private readonly HashSet<ulong> _muted = new();
    private readonly GlobalChatReceiveGuard _receiveGuard = new();
    /// <summary>
    /// Reused for every received entry; its length is passed as the read limit, so received data
    /// never grows it.
    /// </summary>
    private readonly byte[] _receiveBytes = new byte[2401];
    /// <summary>
    /// Last text receive time per sender; pruned to present members on each poll and capped at 250
    /// senders.
    /// </summary>
    private readonly Dictionary<ulong, double> _textRates = new();
    private readonly GlobalChatRoomGuard _roomGuard = new();
    /// <summary>
    /// Starts far in the past so the first send passes the two-second check.
    /// </summary>
    private double _lastSend = -100;
    private string _displayName = "Beyonder";

    internal void SetControlsReady(bool ready)
    {
        // Losing controls stops chat but keeps the Enabled preference; regaining them only sets
        // the flag and Tick reconnects.
        if (_disposed || _controlsReady == ready) return;
        _controlsReady = ready;
        if (!ready) Stop(L.Wire("Chat paused: controls unavailable. Your chat preference is unchanged."));
        Revision++;
    }

    public void SetEnabled(bool enabled)
    {
        // Compares the effective value, so while the startup override is on SetEnabled(false)
        // returns early and leaves the override set.
        if (Enabled == enabled) return;
        _startupDisabled = false;
        _enabled.Value = enabled;
        if (!enabled) Stop(L.Wire("Global chat disabled."));
        Revision++;
    }

    public bool IsMuted(ulong sender) => _muted.Contains(sender);
    public int MutedCount => _muted.Count;
    public void UnmuteAll()
    {
        if (_muted.Count == 0) return;
        _muted.Clear();
        Revision++;
    }
    public void ToggleMute(ulong sender)
    {
        // Sender 0 is the local room-changed notice, which cannot be muted; once 500 senders are
        // muted, further ones are not added but Revision still increments.
        if (sender == 0) return;
        if (!_muted.Remove(sender) && _muted.Count < 500) _muted.Add(sender);
        Revision++;
    }

    public void Tick(bool eligible, string displayName, long world, long character)
    {
        if (_disposed) return;
        try
        {
            // Also clears _lastRoom so the next room does not get a room-changed notice for an
            // empty history.
            if (_sessionWorld != world || _sessionCharacter != character)
            {
                Stop(L.Wire("Chat session changed."));
                _messages.Clear();
                _lastRoom = 0;
                _sessionWorld = world;
                _sessionCharacter = character;
                Revision++;
            }
            _displayName = GlobalChatPolicy.Plain(displayName, 32);
            if (_displayName.Length == 0) _displayName = "Beyonder";
            // Runs before the eligibility check so an expired create or join is still polled while
            // chat is ineligible.
            CheckMembershipTimeout();
            if (!eligible || !Enabled || !_controlsReady || world == 0 || character == 0)
            {
                // Stops only when something is active, so ineligible ticks do not bump the
                // generation repeatedly.
                if (_eligible || _room != CSteamID.Nil || _searchPending) Stop(Enabled ? L.Wire("Available in the trader realm, numbered floors or Astral Rifts (T0-10).") : L.Wire("Global chat disabled."));
                if (eligible && Enabled && !_controlsReady) SetStatus(L.Wire("Chat paused: controls unavailable. Your chat preference is unchanged."));
                return;
            }
            // Waits for the expired Steam call to resolve rather than searching again alongside
            // it.
            if (_membershipExpired && _room == CSteamID.Nil) return;
            if (!_eligible)
            {
                _eligible = true;
                _generation++;
                // Keeps a later scheduled time: after AvoidRoom sets Now + 10 and Stop clears
                // eligibility, the next eligible tick still waits those ten seconds.
                _nextSearch = Math.Max(_nextSearch, Now);
                _searchedEmpty = false;
            }
            if (_unavailable) return;
            if (!SteamManager.Initialized || !SteamUser.BLoggedOn())
            {
                if (_room != CSteamID.Nil) Stop(L.Wire("Steam is offline. Trader services remain available."));
                else SetStatus(L.Wire("Steam chat unavailable. Trader services remain available."));
                return;
            }
            EnsureInitialized();
            // Throwing routes the failure through the catch into Fail, which turns chat off.
            if (_isolation.Failed) throw new NotSupportedException("Steam matchmaking coordination is unavailable.");
            if (_searchPending && Now > _searchDeadline) CancelSearch();
            // Every five seconds: validate the room, collect up to 250 members, and drop the room
            // if the local user is no longer listed.
            if (_room != CSteamID.Nil && Now >= _nextPoll)
            {
                _nextPoll = Now + 5;
                if (!ValidateCurrentRoom()) return;
                int members = SteamMatchmaking.GetNumLobbyMembers(_room);
                var present = new HashSet<ulong>();
                for (int index = 0; index < Math.Min(250, members); index++)
                    present.Add(SteamMatchmaking.GetLobbyMemberByIndex(_room, index).m_SteamID);
                if (!present.Contains(SteamUser.GetSteamID().m_SteamID))
                {
                    AvoidRoom(_room, L.Wire("Chat disconnected; finding another room."));
                    return;
                }
                // Lets the receive guard keep state only for current members.
                _receiveGuard.Retain(present);
                if (members != MemberCount)
                {
                    MemberCount = members;
                    Revision++;
                }
                // Keys are copied with ToArray because removing from the dictionary while
                // enumerating it would throw.
                foreach (var id in _textRates.Keys.Where(id => !present.Contains(id)).ToArray()) _textRates.Remove(id);
            }
            // Searches only with no request pending, the scheduled time reached, no message being
            // typed, and the isolation object agreeing.
            if (!_searchPending && !_createPending && !_joinPending && Now >= _nextSearch && !IsComposing
                && _isolation.CanSearch()) StartSearch();
        }
        catch (Exception error) { Fail(error); }
    }

    private void EnsureInitialized()
    {
        if (_isolation != null) return;
        // Hands CancelSearch to the isolation object as ForeignSearch and registers the lobby chat
        // callback once for the object's life.
        _isolation = new GlobalChatSteamIsolation { ForeignSearch = CancelSearch };
        _chat = Callback<LobbyChatMsg_t>.Create(OnChat);
    }

    private void StartSearch()
    {
        int generation = _generation;
        SteamAPICall_t call = _isolation.Search();
        // An invalid handle is not marked pending; a retry is scheduled five seconds later.
        if (call == SteamAPICall_t.Invalid) { _nextSearch = Now + 5; return; }
        // Disposing the previous call result keeps an older search from reporting into this one.
        _search?.Dispose();
        // LobbyMatchList_t.m_nLobbiesMatching is a uint32.
        _search = CallResult<LobbyMatchList_t>.Create((data, failure) =>
        {
            try
            {
                // Ignores results from an older generation, a cancelled search, or an ineligible
                // state.
                if (generation != _generation || !_searchPending || !_eligible) return;
                _searchPending = false;
                // Any result schedules the next search 30 seconds later, so a connected client
                // keeps re-checking for a better room.
                _nextSearch = Now + 30;
                if (failure)
                {
                    if (_room == CSteamID.Nil) SetStatus(L.Wire("Chat search unavailable; retrying."));
                    return;
                }
                var rooms = new List<GlobalChatPolicy.Room>();
                // At most 50 listed lobbies are considered, and only those the room guard and
                // isolation object both accept.
                for (int i = 0; i < Math.Min(50, (int)data.m_nLobbiesMatching); i++)
                {
                    CSteamID candidate = SteamMatchmaking.GetLobbyByIndex(i);
                    if (RoomAllowed(candidate.m_SteamID) && _isolation.CompatibleRoom(candidate.m_SteamID))
                        rooms.Add(new(candidate.m_SteamID, SteamMatchmaking.GetNumLobbyMembers(candidate), SteamMatchmaking.GetLobbyMemberLimit(candidate)));
                }
                ulong target = GlobalChatPolicy.SelectRoom(rooms, _room.m_SteamID, MemberCount);
                if (_room != CSteamID.Nil)
                {
                    // While connected, moves only to a different target, at least 90 seconds after
                    // the last move and not while typing; a zero target reaches Join as Nil and is
                    // ignored there.
                    if (target != _room.m_SteamID && Now - _lastMove >= 90 && !IsComposing)
                        Join(new(target));
                    return;
                }
                if (target != 0) { Join(new(target)); return; }
                // The first empty result waits 2 to 8 seconds, offset by the Steam id modulo 7
                // (remainder 3 waits 5 seconds), and searches again; a second empty result creates
                // a room.
                if (!_searchedEmpty)
                {
                    _searchedEmpty = true;
                    _nextSearch = Now + 2 + SteamUser.GetSteamID().m_SteamID % 7;
                    SetStatus(L.Wire("Finding an English room…"));
                }
                else Create();
            }
            catch (Exception error) { Fail(error); }
        });
        _searchPending = true;
        _searchDeadline = Now + 25;
        _search.Set(call);
        if (_room == CSteamID.Nil) SetStatus(L.Wire("Finding an English room…"));
    }

    private void Create()
    {
        int generation = _generation;
        _createPending = true;
        // Past this 35-second deadline CheckMembershipTimeout switches to polling the call result.
        _membershipDeadline = Now + 35;
        SetStatus(L.Wire("Opening an English room…"));
        _create?.Dispose();
        // Completion can arrive both from the CallResult and from PollMembership; this flag lets
        // only the first run.
        bool completionHandled = false;
        Action<LobbyCreated_t, bool> completed = (data, failure) =>
        {
            if (completionHandled) return;
            completionHandled = true;
            var lobby = new CSteamID(data.m_ulSteamIDLobby);
            try
            {
                if (failure || data.m_eResult != EResult.k_EResultOK || lobby == CSteamID.Nil)
                {
                    if (generation == _generation) SetStatus(L.Wire("Could not open Steam chat; retrying."));
                    return;
                }
                _isolation?.Remember(lobby.m_SteamID);
                // The lobby already exists at this point, so any refusal or later failure must
                // leave it to avoid holding a stray membership.
                if (_isolation?.ProtectMembership(lobby.m_SteamID) != true)
                {
                    Leave(lobby);
                    SetStatus(L.Wire("Chat membership capacity unavailable.")); return;
                }
                // Re-checks state after the asynchronous wait; anything that changed meanwhile
                // means leaving the new lobby.
                if (_disposed || generation != _generation || !_eligible || !Enabled || !_controlsReady || _membershipExpired)
                { Leave(lobby); return; }
                // Tags the lobby with the protocol and channel values; if either fails the lobby
                // is left.
                if (!SteamMatchmaking.SetLobbyData(lobby, "beyond_chat_protocol", "1")
                    || !SteamMatchmaking.SetLobbyData(lobby, "beyond_chat_channel", "english"))
                { Leave(lobby); SetStatus(L.Wire("Chat room setup failed; retrying.")); return; }
                Enter(lobby);
            }
            catch (Exception error) { Leave(lobby); Fail(error); }
            finally { CompleteMembership(created: true); }
        };
        _create = CallResult<LobbyCreated_t>.Create((data, failure) => completed(data, failure));
        // Invisible lobby with 250 slots, the same limit Join later requires of a joined room.
        SteamAPICall_t handle = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, 250);
        if (handle == SteamAPICall_t.Invalid)
        {
            _createPending = false;
            SetStatus(L.Wire("Steam chat is temporarily unavailable; retrying."));
            return;
        }
        // 513 is passed to GetAPICallResult as the expected callback id for a LobbyCreated_t
        // result.
        _pollMembership = () => PollMembership<LobbyCreated_t>(handle, 513, completed);
        _create.Set(handle);
    }

    private void Join(CSteamID lobby)
    {
        // Also makes Join(Nil) and joins to the current room no-ops.
        if (lobby == CSteamID.Nil || lobby == _room || !RoomAllowed(lobby.m_SteamID) || _joinPending || _createPending || _disposed || _unavailable || !_eligible || !Enabled || !_controlsReady || _membershipExpired || _isolation?.CompatibleRoom(lobby.m_SteamID) != true) return;
        // Reserves membership before the request; every failure path below releases it.
        if (_isolation?.ProtectMembership(lobby.m_SteamID) != true) return;
        int generation = _generation;
        _joinPending = true;
        _membershipDeadline = Now + 35;
        _join?.Dispose();
        bool completionHandled = false;
        Action<LobbyEnter_t, bool> completed = (data, failure) =>
        {
            if (completionHandled) return;
            completionHandled = true;
            var joined = new CSteamID(data.m_ulSteamIDLobby);
            try
            {
            // LobbyEnter_t.m_EChatRoomEnterResponse is a uint32.
            if (failure || data.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess || joined != lobby)
            {
                if (!_disposed && generation == _generation && _eligible && Enabled)
                {
                    AvoidRoom(lobby, L.Wire("Room unavailable; finding another English room."));
                    if (_room == CSteamID.Nil) SetStatus(L.Wire("Room unavailable; finding another English room."));
                }
                return;
            }
            // Stale or no longer wanted by the time Steam answered, so the joined lobby is left.
            if (_disposed || generation != _generation || !_eligible || !Enabled || !_controlsReady || _membershipExpired) { Leave(joined); return; }
            // Rejects a room the isolation object no longer treats as chat or whose member limit
            // is not 250.
            if (!_isolation.IsChat(joined.m_SteamID)
                || SteamMatchmaking.GetLobbyMemberLimit(joined) != 250)
            { Leave(joined); AvoidRoom(joined, L.Wire("Room changed; finding another English room.")); return; }
            Enter(joined);
            }
            catch (Exception error) { Leave(joined); Fail(error); }
            finally
            {
                // Releases the reservation unless this lobby became the current room.
                if (_room != lobby) _isolation?.ReleaseMembership(lobby.m_SteamID);
                CompleteMembership(created: false);
            }
        };
        _join = CallResult<LobbyEnter_t>.Create((data, failure) => completed(data, failure));
        SteamAPICall_t handle = SteamMatchmaking.JoinLobby(lobby);
        if (handle == SteamAPICall_t.Invalid)
        {
            _joinPending = false;
            // Undoes the reservation made above, since no completion will run.
            _isolation?.ReleaseMembership(lobby.m_SteamID);
            return;
        }
        // 504 is the expected callback id for a LobbyEnter_t result when polling.
        _pollMembership = () => PollMembership<LobbyEnter_t>(handle, 504, completed);
        _join.Set(handle);
        if (_room == CSteamID.Nil) SetStatus(L.Wire("Joining an English room…"));
    }

    private void Enter(CSteamID lobby)
    {
        var previousRoom = _room;
        // Adds the notice before switching so it is the last entry attributed to the old room;
        // sender 0 marks it as local.
        if (_lastRoom != 0 && _lastRoom != lobby.m_SteamID && _messages.Count > 0)
            Add(new GlobalChatEntry(0, "Beyond", L.Wire("Room changed. Earlier messages belong to the previous room."), Guid.NewGuid().ToString("N")));
        _room = lobby;
        _lastRoom = lobby.m_SteamID;
        _isolation.Remember(lobby.m_SteamID);
        _isolation.PinnedRoom = lobby.m_SteamID;
        // The previous room is left only after _room points at the new one, so chat never passes
        // through a disconnected state.
        if (previousRoom != CSteamID.Nil && previousRoom != lobby) Leave(previousRoom);
        _textRates.Clear();
        _receiveGuard.Clear();
        // Zero forces a membership poll on the next Tick.
        _nextPoll = 0;
        _lastMove = Now;
        _nextSearch = Now + 30;
        MemberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
        SetStatus(L.Wire("Connected · English only · Steam chat"));
        Revision++;
    }

    public bool TrySend(string text, out string reason)
    {
        reason = "";
        if (!Connected) { reason = L.Wire("Chat is not connected."); return false; }
        // Two seconds after the last successful send; failed sends do not restart the wait.
        if (Now - _lastSend < 2) { reason = L.Wire("Please wait two seconds between messages."); return false; }
        // Sanitized and limited to 300 characters; text that cleans to nothing is refused.
        string cleaned = GlobalChatPolicy.Plain(text, 300);
        if (cleaned.Length == 0) { reason = L.Wire("Enter a message."); return false; }
        try
        {
            var packet = new GlobalChatPacket { Kind = "text", Id = Guid.NewGuid().ToString("N"), Name = _displayName, Text = cleaned };
            if (!Send(packet)) { reason = L.Wire("Steam could not send this message."); return false; }
            _lastSend = Now;
            return true;
        }
        catch (Exception error) { Fail(error); reason = L.Wire("Steam chat is unavailable."); return false; }
    }

    private bool Send(GlobalChatPacket packet)
    {
        byte[] bytes = GlobalChatSteamCodec.Encode(packet);
        // Fails when encoding returns null or the room was lost.
        return bytes != null && _room != CSteamID.Nil && SteamMatchmaking.SendLobbyChatMsg(_room, bytes, bytes.Length);
    }

    private void OnChat(LobbyChatMsg_t data)
    {
        if (_disposed || !Connected || _receiving || data.m_ulSteamIDLobby != _room.m_SteamID
            || data.m_eChatEntryType != (byte)EChatEntryType.k_EChatEntryTypeChatMsg) return;
                                // Muted senders are dropped before they use any of the frame
                                // budget.
                                if (_muted.Contains(data.m_ulSteamIDUser)) return;

        double started = 0;
        try
        {
            // Cap hot-path work per frame so cumulative entries cannot stutter.
            int frame = UnityEngine.Time.frameCount;
            if (_frame != frame) { _frame = frame; _frameReceived = 0; _frameWork = 0; }
            // At most 16 entries or one millisecond of receive work per frame; excess entries are
            // skipped, not queued.
            if (_frameReceived >= 16 || _frameWork >= 0.001) return;
            // Per-sender limits held by the receive guard are checked before any read.
            if (!_receiveGuard.CanReceive(data.m_ulSteamIDUser, Now)) return;
            _frameReceived++;
            started = Now;
            _receiving = true;
            // Do not grow the buffer from wire bytes.
            int size = SteamMatchmaking.GetLobbyChatEntry(_room, (int)data.m_iChatID, out CSteamID sender, _receiveBytes, _receiveBytes.Length, out EChatEntryType type);
            // An entry whose stored sender or type differs from the callback counts against that
            // sender.
            if (type != EChatEntryType.k_EChatEntryTypeChatMsg || sender.m_SteamID != data.m_ulSteamIDUser || sender == CSteamID.Nil) { _receiveGuard.Invalid(data.m_ulSteamIDUser, Now); return; }
            var packet = GlobalChatSteamCodec.Decode(_receiveBytes, size, out bool blocked);
            // Blocked payloads are dropped without being counted as invalid.
            if (packet == null) { if (!blocked) _receiveGuard.Invalid(sender.m_SteamID, Now); return; }
            ulong id = sender.m_SteamID;
            if (packet.Kind == "text")
            {
                // Text from one sender within 1.8 seconds is dropped; once 250 senders are
                // tracked, new senders are dropped.
                if (_textRates.TryGetValue(id, out double text) && Now - text < 1.8) return;
                if (!_textRates.ContainsKey(id) && _textRates.Count >= 250) return;
                _textRates[id] = Now;
                // Duplicate ids from the same sender among retained messages are ignored.
                if (_messages.Any(row => row.Sender == id && row.Id == packet.Id)) return;
                Add(new(id, packet.Name, packet.Text, packet.Id));
            }
        }
        catch (Exception error) { Fail(error); }
        finally
        {
            // Only entries that got past the early checks add their elapsed time and clear the
            // re-entry flag.
            if (started != 0) { _frameWork += Now - started; _receiving = false; }
        }
    }

    private void Add(GlobalChatEntry entry)
    {
        _messages.Add(entry);
        TrimMessages();
        Revision++;
    }

    /// <summary>
    /// Oldest first: adding a 101st entry removes index 0.
    /// </summary>
    private void TrimMessages()
    {
        while (_messages.Count > 100) _messages.RemoveAt(0);
    }

    private void CancelSearch()
    {
        _searchPending = false;
        // Disposing the call result discards any late answer; a new search may start five seconds
        // later.
        _search?.Dispose();
        _search = null;
        _nextSearch = Now + 5;
    }

    private void Leave(CSteamID lobby)
    {
        if (lobby == CSteamID.Nil) return;
        // Errors from leaving are ignored; the membership reservation is released regardless.
        try { if (SteamManager.Initialized) SteamMatchmaking.LeaveLobby(lobby); }
        catch { }
        finally { _isolation?.ReleaseMembership(lobby.m_SteamID); }
    }

    private void Stop(string status)
    {
        _eligible = false;
        // Makes every in-flight callback stale; messages and _lastRoom are kept.
        _generation++;
        CancelSearch();
        Leave(_room);
        _room = CSteamID.Nil;
        if (_isolation != null) _isolation.PinnedRoom = 0;
        _textRates.Clear();
        _receiveGuard.Clear();
        MemberCount = 0;
        IsComposing = false;
        _searchedEmpty = false;
        SetStatus(status);
        Revision++;
    }

    private void SetStatus(string status)
    {
        // Unchanged text does not bump Revision.
        if (Status == status) return;
        Status = status;
        Revision++;
    }

    private void Fail(Exception error)
    {
        // Runs once; afterwards Tick returns early and the chat callback is gone, so nothing is
        // received.
        if (_unavailable) return;
        Stop(L.Wire("Global chat unavailable. Trader services remain available."));
        _unavailable = true;
        // Logs only the exception type name, never its message or chat text.
        _log.LogWarning("Beyond global chat disabled safely: " + error.GetType().Name + ". No chat content was logged.");
        _chat?.Dispose();
        _chat = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop(L.Wire("Global chat closed."));
        _messages.Clear();
        _lastRoom = 0;
        _disposed = true;
        _chat?.Dispose();
        _chat = null;
        // A pending create or join still needs its call result and isolation object;
        // CompleteMembership finishes that cleanup.
        if (!_createPending && !_joinPending)
        {
            _isolation?.Dispose();
            _isolation = null;
        }
        if (!_createPending)
        {
            _create?.Dispose();
            _create = null;
        }
        if (!_joinPending)
        {
            _join?.Dispose();
            _join = null;
        }
        if (_createPending || _joinPending)
        {
            _log.LogWarning("Beyond chat is awaiting an in-flight Steam membership completion for cleanup.");
        }
    }

    private void CheckMembershipTimeout()
    {
        if (_membershipExpired)
        {
            // After expiry, polls at most every five seconds and only while Steam is initialized
            // and logged on.
            if (_pollMembership != null && Now >= _nextMembershipPoll && SteamManager.Initialized && SteamUser.BLoggedOn())
            {
                _nextMembershipPoll = Now + 5;
                _pollMembership();
            }
            return;
        }
        if (!(_createPending || _joinPending) || Now <= _membershipDeadline) return;
        _membershipExpired = true;
        // With no room, stops chat and waits for the expired call; with a room, keeps it and bumps
        // the generation so the late result is treated as stale.
        if (_room == CSteamID.Nil)
        {
            Stop(L.Wire("Steam chat entry timed out. Checking its result before retrying."));
            return;
        }
        _generation++;
        CancelSearch();
        SetStatus(L.Wire("Room change timed out; keeping the current chat."));
    }

    private static void PollMembership<T>(SteamAPICall_t call, int callback, Action<T, bool> completed) where T : struct
    {
        // Until Steam reports the call complete, nothing happens and the next poll tries again.
        if (!SteamUtils.IsAPICallCompleted(call, out bool failed)) return;
        if (failed)
        {
            completed(default, true);
            return;
        }
        int size = Marshal.SizeOf(typeof(T));
        // Unmanaged buffer sized for T receives the raw result, is marshalled into T, and is freed
        // in finally.
        IntPtr result = Marshal.AllocHGlobal(size);
        try
        {
            // A false return without the failed flag completes nothing, so polling continues.
            if (SteamUtils.GetAPICallResult(call, result, size, callback, out failed))
                completed(failed ? default : Marshal.PtrToStructure<T>(result), failed);
            else if (failed)
                completed(default, true);
        }
        finally { Marshal.FreeHGlobal(result); }
    }

    private void CompleteMembership(bool created)
    {
        _pollMembership = null;
        _nextMembershipPoll = 0;
        if (created)
        {
            _createPending = false;
            _create?.Dispose();
            _create = null;
        }
        else
        {
            _joinPending = false;
            _join?.Dispose();
            _join = null;
        }
        // After a timeout, searching waits at least ten more seconds and the status reflects
        // whether a room is still held.
        if (_membershipExpired)
        {
            _membershipExpired = false;
            _nextSearch = Math.Max(_nextSearch, Now + 10);
            if (!_disposed && Enabled && _controlsReady && !_unavailable)
                SetStatus(_room == CSteamID.Nil
                    ? L.Wire("Previous Steam request cleaned up; retrying shortly.")
                    : L.Wire("Connected · English only · Steam chat"));
        }
        // Final disposal of the isolation object when Dispose had to defer it.
        if (_disposed && !_createPending && !_joinPending)
        {
            _isolation?.Dispose();
            _isolation = null;
        }
    }

    private bool RoomAllowed(ulong id) => _roomGuard.Allowed(id, Now);

    private void AvoidRoom(CSteamID lobby, string status)
    {
        if (lobby == CSteamID.Nil) return;
        _roomGuard.Avoid(lobby.m_SteamID, Now);
        // Marks the lobby avoided either way, but stops chat only when it is the current room,
        // then delays the next search ten seconds.
        if (_room != lobby) return;
        Stop(status);
        _nextSearch = Now + 10;
    }

    private bool ValidateCurrentRoom()
    {
        CSteamID lobby = _room;
        if (lobby == CSteamID.Nil) return false;
        // The current room must still pass the room guard and be recognised as chat by the
        // isolation object, or it is avoided and dropped.
        if (RoomAllowed(lobby.m_SteamID) && _isolation?.IsChat(lobby.m_SteamID) == true) return true;
        AvoidRoom(lobby, L.Wire("Chat room changed; finding another English room shortly."));
        return false;
    }
}
