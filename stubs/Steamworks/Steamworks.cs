// Plain stand-in for Steamworks.NET (the Steam client API), written from this project's calls:
// the global chat's lobbies and the marketplace's sign-in ticket.
// Steam is a sign-in and network service that is not available here: no user is logged on, every
// id is invalid, no lobby exists or is created, calls return invalid handles and no callback or
// call result ever fires. The calling code takes its own "Steam unavailable" paths.
using System;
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

    /// <summary>
    /// Waits for the result of one asynchronous call. Calls here return SteamAPICall_t.Invalid, so a
    /// set call result never becomes active and its handler is never called.
    /// </summary>
    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private SteamAPICall_t _call = SteamAPICall_t.Invalid;
        private APIDispatchDelegate _func;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public CallResult(APIDispatchDelegate func = null) { _func = func; }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _call = hAPICall;
        }

        public bool IsActive() => _call != SteamAPICall_t.Invalid;

        public void Cancel() { _call = SteamAPICall_t.Invalid; }

        public void Dispose() { Cancel(); _func = null; }
    }

    /// <summary>Listens for one kind of Steam event; with Steam absent none arrives.</summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate _func;

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public Callback(DispatchDelegate func) { _func = func; }

        public void Unregister() { _func = null; }

        public void Dispose() => Unregister();
    }

    /// <summary>The signed-in user: nobody is logged on.</summary>
    public static class SteamUser
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BLoggedOn() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetSteamID() => CSteamID.Nil;

        /// <summary>Asks for a web sign-in ticket; refused, so the handle is invalid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity) => HAuthTicket.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }

    /// <summary>Steam utilities: no application runs and no call completes.</summary>
    public static class SteamUtils
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AppId_t GetAppID() => AppId_t.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAPICallCompleted(SteamAPICall_t hSteamAPICall, out bool pbFailed)
        {
            pbFailed = false;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetAPICallResult(SteamAPICall_t hSteamAPICall, IntPtr pCallback, int cubCallback, int iCallbackExpected, out bool pbFailed)
        {
            pbFailed = true;
            return false;
        }
    }

    /// <summary>Lobbies: none is found, created or joined, and no lobby has data or members.</summary>
    public static class SteamMatchmaking
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t RequestLobbyList() => SteamAPICall_t.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetLobbyByIndex(int iLobby) => CSteamID.Nil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamAPICall_t.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamAPICall_t.Invalid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LeaveLobby(CSteamID steamIDLobby) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => CSteamID.Nil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetLobbyGameServer(CSteamID steamIDLobby, out uint punGameServerIP, out ushort punGameServerPort, out CSteamID psteamIDGameServer)
        {
            punGameServerIP = 0;
            punGameServerPort = 0;
            psteamIDGameServer = CSteamID.Nil;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            return 0;
        }
    }

    /// <summary>Network settings of the Steam client: none can be read or written.</summary>
    public static class SteamNetworkingUtils
    {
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
