// Plain stand-in for the game (assembly_valheim), written from this project's calls: platform users, soft asset references, settings and Steam matchmaking.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = new PlatformUserID();
        public string m_platform;
        public string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public PlatformUserID(string platformAndUserID)
        {
            int i = platformAndUserID?.IndexOf('_') ?? -1;
            m_platform = i > 0 ? platformAndUserID.Substring(0, i) : "";
            m_userID = i > 0 ? platformAndUserID.Substring(i + 1) : platformAndUserID ?? "";
        }
        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : m_platform + "_" + m_userID;
    }
}

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success = 0, Succeeded = 0, Failed = 1, Canceled = 2 }

    public struct AssetID : IEquatable<AssetID>
    {
        public uint u32_0, u32_1, u32_2, u32_3;
        public AssetID(uint a, uint b, uint c, uint d) { u32_0 = a; u32_1 = b; u32_2 = c; u32_3 = d; }
        public bool IsValid => u32_0 != 0 || u32_1 != 0 || u32_2 != 0 || u32_3 != 0;
        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32) return false;
            try
            {
                id = new AssetID(Convert.ToUInt32(text.Substring(0, 8), 16), Convert.ToUInt32(text.Substring(8, 8), 16), Convert.ToUInt32(text.Substring(16, 8), 16), Convert.ToUInt32(text.Substring(24, 8), 16));
                return true;
            }
            catch (FormatException) { return false; }
        }
        public bool Equals(AssetID o) => u32_0 == o.u32_0 && u32_1 == o.u32_1 && u32_2 == o.u32_2 && u32_3 == o.u32_3;
        public override bool Equals(object obj) => obj is AssetID o && Equals(o);
        public override int GetHashCode() => (int)(u32_0 ^ u32_1 ^ u32_2 ^ u32_3);
        public override string ToString() => u32_0.ToString("x8") + u32_1.ToString("x8") + u32_2.ToString("x8") + u32_3.ToString("x8");
    }

    // Assets the game loads on demand by id; on this machine no bundle holds them, so loads fail.
    public static class Runtime
    {
        public static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T m_asset;
        public SoftReference(AssetID assetID) { m_assetID = assetID; m_asset = null; }
        // A reference made from an asset already in memory holds it directly.
        public static implicit operator SoftReference<T>(T asset) => new SoftReference<T> { m_asset = asset };
        public bool IsValid => m_assetID.IsValid || m_asset != null;
        public bool IsLoaded => m_asset != null;
        public T Asset => m_asset;
        public void Load() { if (m_asset == null && Runtime.s_assets.TryGetValue(m_assetID, out UnityEngine.Object o)) m_asset = o as T; }
        public void LoadAsync(Action<AssetID, LoadResult> callback)
        {
            Load();
            callback?.Invoke(m_assetID, m_asset != null ? LoadResult.Success : LoadResult.Failed);
        }
        public void Release() => m_asset = null;
        public override string ToString() => m_assetID.ToString();
    }
}

namespace Valheim.SettingsGui
{
    public enum VegetationQuality { VeryLow, Low, Medium, High, VeryHigh }

    public class GraphicsQualitySettings
    {
        public VegetationQuality m_vegetation = VegetationQuality.High;
    }
}

public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance;
    public Valheim.SettingsGui.GraphicsQualitySettings ActiveSettings = new Valheim.SettingsGui.GraphicsQualitySettings();
    public virtual void Awake() => Instance = this;
}

// The game's Steam start: the client is initialised with the game's matchmaking, and its callbacks run once a frame.
public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; private set; }
    public virtual void Awake()
    {
        Initialized = SteamAPI.Init();
        if (Initialized) new ZSteamMatchmaking();
    }
    public virtual void Update() => SteamAPI.RunCallbacks();
}

public class ServerData
{
    public static readonly ServerData None = new ServerData();
    public string m_name = "";
    public string m_host = "";
}

public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance;
    public bool m_refreshingPublicGames;
    public CallResult<LobbyMatchList_t> m_lobbyMatchList;
    public readonly List<ServerData> m_matchmakingServers = new List<ServerData>();

    public ZSteamMatchmaking() { instance = this; }

    /// <summary>
    /// Here this only clears m_refreshingPublicGames and asks Steam for no lobby list. The game
    /// instead requests the public lobbies from Steam matchmaking.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RequestPublicLobbies() { m_refreshingPublicGames = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnLobbyDataUpdate(LobbyDataUpdate_t data) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void QueueLobbyJoin(CSteamID lobbyID) { }
    /// <summary>
    /// Here this always gives ServerData.None, whatever the lobby. The game instead builds the
    /// server entry from the lobby's Steam data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public ServerData GetLobbyServerData(CSteamID lobbyID) => ServerData.None;
    public List<ServerData> GetServers() => m_matchmakingServers;
}
