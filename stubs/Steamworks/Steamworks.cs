// Plain stand-in for Steamworks.NET (the Steam client API), written from this project's calls:
// the global chat's lobbies and the marketplace's sign-in ticket.
// Once initialised, one local user is signed in, with a steam id of its own; lobbies are plain
// in-memory ones on this machine. An asynchronous call completes at once; its call result and the
// events it raises reach their listeners when the game runs the callbacks (once a frame). The client
// runs the game's application id; a web sign-in ticket carries the signed-in user's steam id and the
// identity it was asked for, for a sign-in service to read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Steamworks
{
    /// <summary>A Steam account or lobby id.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CSteamID : IEquatable<CSteamID>, IComparable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        /// <summary>
        /// Only a zero id counts as invalid here. Steamworks.NET's IsValid also checks the id's
        /// account type, universe and instance fields, so some nonzero ids that Steam rejects pass
        /// this check.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;

        public override string ToString() => m_SteamID.ToString();
        public override bool Equals(object other) => other is CSteamID id && this == id;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public int CompareTo(CSteamID other) => m_SteamID.CompareTo(other.m_SteamID);
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static explicit operator ulong(CSteamID that) => that.m_SteamID;
    }

    /// <summary>The handle of an asynchronous Steam call.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0x0ul);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public override string ToString() => m_SteamAPICall.ToString();
        public override bool Equals(object other) => other is SteamAPICall_t call && this == call;
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
    }

    /// <summary>The handle of a sign-in ticket.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public override string ToString() => m_HAuthTicket.ToString();
        public override bool Equals(object other) => other is HAuthTicket ticket && this == ticket;
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !(x == y);
    }

    /// <summary>A Steam application id.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0x0);

        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public override string ToString() => m_AppId.ToString();
        public override bool Equals(object other) => other is AppId_t id && this == id;
        public override int GetHashCode() => m_AppId.GetHashCode();
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => !(x == y);
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultNotLoggedOn = 21,
        k_EResultServiceUnavailable = 20,
        k_EResultTimeout = 16,
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqualToOrLessThan = -2,
        k_ELobbyComparisonLessThan = -1,
        k_ELobbyComparisonEqual = 0,
        k_ELobbyComparisonGreaterThan = 1,
        k_ELobbyComparisonEqualToOrGreaterThan = 2,
        k_ELobbyComparisonNotEqual = 3,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterClose,
        k_ELobbyDistanceFilterDefault,
        k_ELobbyDistanceFilterFar,
        k_ELobbyDistanceFilterWorldwide,
    }

    public enum EChatEntryType
    {
        k_EChatEntryTypeInvalid = 0,
        k_EChatEntryTypeChatMsg = 1,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_Invalid = 0,
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11,
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1,
        k_ESteamNetworkingConfig_SocketsInterface = 2,
        k_ESteamNetworkingConfig_ListenSocket = 3,
        k_ESteamNetworkingConfig_Connection = 4,
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1,
        k_ESteamNetworkingConfig_Int64 = 2,
        k_ESteamNetworkingConfig_Float = 3,
        k_ESteamNetworkingConfig_String = 4,
        k_ESteamNetworkingConfig_Ptr = 5,
    }

    public enum ESteamNetworkingGetConfigValueResult
    {
        k_ESteamNetworkingGetConfigValue_BadValue = -1,
        k_ESteamNetworkingGetConfigValue_BadScopeObj = -2,
        k_ESteamNetworkingGetConfigValue_BufferTooSmall = -3,
        k_ESteamNetworkingGetConfigValue_OK = 1,
        k_ESteamNetworkingGetConfigValue_OKInherited = 2,
    }

    /// <summary>Result of a lobby search.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    /// <summary>Result of creating a lobby.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>Result of entering a lobby.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        [MarshalAs(UnmanagedType.I1)] public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>A chat message arrived in a lobby.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    /// <summary>A lobby's data changed.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    /// <summary>A web sign-in ticket was issued (or refused).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2560)] public byte[] m_rgubTicket;
    }

    /// <summary>The client: its start, the local user, the lobbies, and the results and events waiting for the next callbacks run.</summary>
    public static class SteamAPI
    {
        internal sealed class Lobby
        {
            public int Limit;
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly List<(CSteamID Sender, byte[] Body)> Chat = new List<(CSteamID, byte[])>();
        }

        internal static bool s_Initialized;
        internal static readonly CSteamID s_User = new CSteamID(76561197960265729UL);
        internal static readonly AppId_t s_App = new AppId_t(892970);
        internal static readonly HashSet<uint> s_Tickets = new HashSet<uint>();
        internal static readonly Dictionary<ulong, Lobby> s_Lobbies = new Dictionary<ulong, Lobby>();
        internal static readonly Dictionary<ulong, object> s_Results = new Dictionary<ulong, object>();
        private static readonly Queue<Action> s_Events = new Queue<Action>();
        private static ulong s_LastId = 0x1860000000000000UL;

        /// <summary>
        /// This always succeeds and marks the client as started, even with no Steam client running.
        /// In that case Steam's Init returns false.
        /// </summary>
        public static bool Init() => s_Initialized = true;

        /// <summary>Hands the completed calls' results to their call results and the raised events to their listeners.</summary>
        public static void RunCallbacks()
        {
            for (int count = s_Events.Count; count > 0; count--) s_Events.Dequeue()();
        }

        internal static ulong NextId() => ++s_LastId;

        // A call that completes at once with its result.
        internal static SteamAPICall_t Complete<T>(T result) where T : struct
        {
            var call = new SteamAPICall_t(NextId());
            s_Results[call.m_SteamAPICall] = result;
            s_Events.Enqueue(() => CallResult<T>.Deliver(call, result));
            return call;
        }

        internal static void Raise<T>(T data) where T : struct => s_Events.Enqueue(() => Callback<T>.Deliver(data));

        internal static void RaiseWhile<T>(Func<bool> live, T data) where T : struct => s_Events.Enqueue(() => { if (live()) Callback<T>.Deliver(data); });
    }

    /// <summary>Waits for the result of one asynchronous call; its handler is called when the callbacks run after the call completed.</summary>
    public sealed class CallResult<T> : IDisposable where T : struct
    {
        private static readonly List<CallResult<T>> s_Waiting = new List<CallResult<T>>();

        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private SteamAPICall_t _call = SteamAPICall_t.Invalid;
        private APIDispatchDelegate _func;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public CallResult(APIDispatchDelegate func = null) { _func = func; }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _call = hAPICall;
            if (!s_Waiting.Contains(this)) s_Waiting.Add(this);
        }

        internal static void Deliver(SteamAPICall_t call, T result)
        {
            foreach (CallResult<T> waiting in s_Waiting.Where(w => w._call == call).ToList())
            {
                waiting._call = SteamAPICall_t.Invalid;
                s_Waiting.Remove(waiting);
                waiting._func?.Invoke(result, false);
            }
        }

        public bool IsActive() => _call != SteamAPICall_t.Invalid;

        public void Cancel() { _call = SteamAPICall_t.Invalid; s_Waiting.Remove(this); }

        public void Dispose() { Cancel(); _func = null; }
    }

    /// <summary>Listens for one kind of Steam event until unregistered.</summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_Listening = new List<Callback<T>>();
        private DispatchDelegate _func;

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public Callback(DispatchDelegate func) { _func = func; s_Listening.Add(this); }

        internal static void Deliver(T data) => s_Listening.ToList().ForEach(listener => listener._func?.Invoke(data));

        public void Unregister() { _func = null; s_Listening.Remove(this); }

        public void Dispose() => Unregister();
    }

    /// <summary>The signed-in user: the local one, once the client is initialised.</summary>
    public static class SteamUser
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BLoggedOn() => SteamAPI.s_Initialized;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetSteamID() => SteamAPI.s_Initialized ? SteamAPI.s_User : CSteamID.Nil;

        /// <summary>Issues a web sign-in ticket: its handle now, and the ticket (the user's steam id, 8 bytes
        /// little-endian, then the identity in UTF-8) at the next callbacks run, unless it was cancelled by then.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            if (!SteamAPI.s_Initialized) return HAuthTicket.Invalid;
            var handle = new HAuthTicket((uint)SteamAPI.NextId());
            SteamAPI.s_Tickets.Add(handle.m_HAuthTicket);
            // This ticket is plain, readable bytes. Steam's is an opaque signed ticket that a
            // sign-in service checks through the Steam Web API rather than by reading fields out
            // of it.
            byte[] ticket = BitConverter.GetBytes(SteamAPI.s_User.m_SteamID).Concat(System.Text.Encoding.UTF8.GetBytes(pchIdentity ?? "")).ToArray();
            var response = new GetTicketForWebApiResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = new byte[2560] };
            Array.Copy(ticket, response.m_rgubTicket, ticket.Length);
            SteamAPI.RaiseWhile(() => SteamAPI.s_Tickets.Contains(handle.m_HAuthTicket), response);
            return handle;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) => SteamAPI.s_Tickets.Remove(hAuthTicket.m_HAuthTicket);
    }

    /// <summary>Steam utilities: the running game's application id; a call is completed once its result is held.</summary>
    public static class SteamUtils
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AppId_t GetAppID() => SteamAPI.s_Initialized ? SteamAPI.s_App : AppId_t.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAPICallCompleted(SteamAPICall_t hSteamAPICall, out bool pbFailed)
        {
            pbFailed = false;
            return SteamAPI.s_Results.ContainsKey(hSteamAPICall.m_SteamAPICall);
        }

        /// <summary>
        /// iCallbackExpected is ignored here, and only the size of the held result is checked.
        /// Steam also fails the call when the expected callback id does not match the call's
        /// result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetAPICallResult(SteamAPICall_t hSteamAPICall, IntPtr pCallback, int cubCallback, int iCallbackExpected, out bool pbFailed)
        {
            pbFailed = !SteamAPI.s_Results.TryGetValue(hSteamAPICall.m_SteamAPICall, out object result) || Marshal.SizeOf(result) > cubCallback;
            if (!pbFailed) Marshal.StructureToPtr(result, pCallback, false);
            return !pbFailed;
        }
    }

    /// <summary>Lobbies held in memory: created, found with the search filters, joined and left; their data, members and chat messages.</summary>
    public static class SteamMatchmaking
    {
        private static readonly List<Func<SteamAPI.Lobby, bool>> s_Filters = new List<Func<SteamAPI.Lobby, bool>>();
        private static int s_MaxResults = 50;
        private static List<CSteamID> s_Found = new List<CSteamID>();

        private static SteamAPI.Lobby Find(CSteamID lobby) => SteamAPI.s_Lobbies.TryGetValue(lobby.m_SteamID, out SteamAPI.Lobby found) ? found : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
            => s_Filters.Add(lobby => (lobby.Data.TryGetValue(pchKeyToMatch, out string value) && value == pchValueToMatch) == (eComparisonType != ELobbyComparison.k_ELobbyComparisonNotEqual));

        // Every lobby is on this machine, so each distance matches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) => s_MaxResults = cMaxResults;

        /// <summary>Finds the lobbies that pass this search's filters; the filters then start afresh.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t RequestLobbyList()
        {
            s_Found = SteamAPI.s_Lobbies.Where(l => s_Filters.All(filter => filter(l.Value))).Select(l => new CSteamID(l.Key)).Take(s_MaxResults).ToList();
            s_Filters.Clear();
            s_MaxResults = 50;
            return SteamAPI.Complete(new LobbyMatchList_t { m_nLobbiesMatching = (uint)s_Found.Count });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetLobbyByIndex(int iLobby) => iLobby >= 0 && iLobby < s_Found.Count ? s_Found[iLobby] : CSteamID.Nil;

        /// <summary>Opens a lobby with the local user as its first member.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            ulong id = SteamAPI.NextId();
            // eLobbyType is not stored, so RequestLobbyList finds every lobby. Steam leaves
            // private and invisible lobbies out of searches. Steam also raises LobbyEnter_t for
            // the creator who joins the new lobby, and this stub does not.
            SteamAPI.s_Lobbies[id] = new SteamAPI.Lobby { Limit = cMaxMembers, Members = { SteamAPI.s_User } };
            return SteamAPI.Complete(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Lobby lobby = Find(steamIDLobby);
            EChatRoomEnterResponse response = lobby == null ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist
                : lobby.Members.Count >= lobby.Limit && !lobby.Members.Contains(SteamAPI.s_User) ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
                : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess && !lobby.Members.Contains(SteamAPI.s_User)) lobby.Members.Add(SteamAPI.s_User);
            return SteamAPI.Complete(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
        }

        /// <summary>The local user leaves; a lobby left empty is gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Lobby lobby = Find(steamIDLobby);
            if (lobby != null && lobby.Members.Remove(SteamAPI.s_User) && lobby.Members.Count == 0) SteamAPI.s_Lobbies.Remove(steamIDLobby.m_SteamID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.Members.Count ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
            => Find(steamIDLobby) is SteamAPI.Lobby lobby && iMember >= 0 && iMember < lobby.Members.Count ? lobby.Members[iMember] : CSteamID.Nil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => Find(steamIDLobby)?.Limit ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
            => Find(steamIDLobby) is SteamAPI.Lobby lobby && lobby.Data.TryGetValue(pchKey, out string value) ? value : "";

        /// <summary>A member sets the lobby's data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            SteamAPI.Lobby lobby = Find(steamIDLobby);
            if (lobby == null || !lobby.Members.Contains(SteamAPI.s_User)) return false;
            // Here any member may set the data, and no LobbyDataUpdate_t is raised. In Steam only
            // the lobby's owner can set lobby data, and the members learn of the change through
            // that event.
            lobby.Data[pchKey] = pchValue;
            return true;
        }

        /// <summary>
        /// This never gives a server. Steam gives the one set on the lobby with SetLobbyGameServer,
        /// when there is one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetLobbyGameServer(CSteamID steamIDLobby, out uint punGameServerIP, out ushort punGameServerPort, out CSteamID psteamIDGameServer)
        {
            punGameServerIP = 0;
            punGameServerPort = 0;
            psteamIDGameServer = CSteamID.Nil;
            return false;
        }

        /// <summary>A member's message goes to the lobby's chat, and every member (the sender too) hears of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            SteamAPI.Lobby lobby = Find(steamIDLobby);
            // There is no upper bound on the message length here. Steam refuses chat messages over
            // its size limit.
            if (lobby == null || !lobby.Members.Contains(SteamAPI.s_User) || cubMsgBody < 0 || cubMsgBody > pvMsgBody.Length) return false;
            lobby.Chat.Add((SteamAPI.s_User, pvMsgBody.Take(cubMsgBody).ToArray()));
            SteamAPI.Raise(new LobbyChatMsg_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDUser = SteamAPI.s_User.m_SteamID, m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)lobby.Chat.Count - 1 });
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (!(Find(steamIDLobby) is SteamAPI.Lobby lobby) || iChatID < 0 || iChatID >= lobby.Chat.Count) return 0;
            (pSteamIDUser, byte[] body) = lobby.Chat[iChatID];
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            int size = Math.Min(body.Length, Math.Min(cubData, pvData.Length));
            Array.Copy(body, pvData, size);
            return size;
        }
    }

    /// <summary>Network settings of the Steam client: none can be read or written.</summary>
    public static class SteamNetworkingUtils
    {
        /// <summary>
        /// This always reports BadValue and writes nothing. Steam reads the named setting at the
        /// given scope, and SetConfigValue below likewise always fails where Steam would apply the
        /// setting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ESteamNetworkingGetConfigValueResult GetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult, ref ulong cbResult)
        {
            pOutDataType = 0;
            return ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_BadValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => false;
    }

    /// <summary>Network settings of a Steam game server: none can be read or written.</summary>
    public static class SteamGameServerNetworkingUtils
    {
        /// <summary>
        /// This always reports BadValue and writes nothing, just as the client version above does.
        /// A Steam game server reads the setting, and the SetConfigValue below always fails where
        /// the game server would apply it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ESteamNetworkingGetConfigValueResult GetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult, ref ulong cbResult)
        {
            pOutDataType = 0;
            return ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_BadValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => false;
    }
}
