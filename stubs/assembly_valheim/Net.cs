// Plain stand-in for the game (assembly_valheim), written from this project's calls: packages, RPCs, peers and the local host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Imitates the game's networking layer for a single machine. ZPackage is a
/// BinaryWriter/BinaryReader pair over one MemoryStream, so writes and reads share a single
/// position and SetPos(0) is needed before reading back what was written. ZRpc.Invoke and
/// ZRoutedRpc.InvokeRoutedRPC pack their arguments with WriteValue, then unpack them with ReadValue
/// using the handler's parameter types and call the handler straight away. ZNet holds the static
/// host state that both read, and it saves or loads persistent ZDOs as a count followed by each
/// serialized object.
/// </summary>
public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { if (data != null) { m_writer.Write(data); } m_stream.Position = 0; }
    public ZPackage(byte[] data, int dataSize) : this() { if (data != null) m_writer.Write(data, 0, dataSize); m_stream.Position = 0; }
    public ZPackage(string base64String) : this(string.IsNullOrEmpty(base64String) ? Array.Empty<byte>() : Convert.FromBase64String(base64String)) { }

    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
    public int GetHash() { int h = 17; foreach (byte b in GetArray()) h = h * 31 + b; return h; }
    public byte[] GenerateHash() { using var sha = System.Security.Cryptography.SHA512.Create(); return sha.ComputeHash(GetArray()); }

    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte[] array, int count) { m_writer.Write(count); m_writer.Write(array, 0, count); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Vector2s v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void WriteNumItems(int numItems) => m_writer.Write(numItems);

    public ZPackage ReadPackage() { int n = m_reader.ReadInt32(); return new ZPackage(m_reader.ReadBytes(n)); }
    public void ReadPackage(ref ZPackage pkg) { int n = m_reader.ReadInt32(); pkg = new ZPackage(m_reader.ReadBytes(n)); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public void ReadByteArray(ref byte[] array) { array = ReadByteArray(); }
    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(u, id); }
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public Vector2i ReadVector2i() { int x = m_reader.ReadInt32(), y = m_reader.ReadInt32(); return new Vector2i(x, y); }
    public Vector2s ReadVector2s() { short x = m_reader.ReadInt16(), y = m_reader.ReadInt16(); return new Vector2s(x, y); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle(); return new Quaternion(x, y, z, w); }
    public int ReadNumItems() => m_reader.ReadInt32();

    // Writes one RPC argument by its runtime type; ReadValue reads it back by the handler's parameter type.
    internal void WriteValue(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case uint ui: Write(ui); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte by: Write(by); break;
            case short sh: Write(sh); break;
            case ushort us: Write(us); break;
            case char c: Write(c); break;
            case byte[] arr: Write(arr); break;
            case ZPackage p: Write(p); break;
            case ZDOID id: Write(id); break;
            case Vector3 v: Write(v); break;
            case Vector2i v2: Write(v2); break;
            case Quaternion q: Write(q); break;
            case HitData hit: { var p = new ZPackage(); hit.Serialize(ref p); Write(p); break; }
            case null: throw new ArgumentNullException(nameof(value), "RPC argument is null");
            default: throw new ArgumentException("Unsupported RPC argument type " + value.GetType());
        }
    }

    internal object ReadValue(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(short)) return ReadShort();
        if (type == typeof(ushort)) return ReadUShort();
        if (type == typeof(char)) return ReadChar();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Vector2i)) return ReadVector2i();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(HitData)) { var hit = new HitData(); ZPackage p = ReadPackage(); hit.Deserialize(ref p); return hit; }
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }
}

// A connection to one peer. On this one machine every call is handed to the local handlers.
public class ZRpc
{
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ISocket m_socket;

    public ZRpc() { }
    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket == null || m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        // A name with no registered handler is dropped here without error. The game's ZRpc instead
        // sends the call over the socket to the remote peer.
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var pkg = new ZPackage();
        foreach (object p in parameters) pkg.WriteValue(p);
        pkg.SetPos(0);
        var types = f.Method.GetParameters();
        var args = new object[types.Length];
        args[0] = this;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadValue(types[i].ParameterType);
        f.DynamicInvoke(args);
    }
}

public interface ISocket
{
    bool IsConnected();
    string GetEndPointString();
    string GetHostName();
    void Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public bool playerSnapShotLast;
    public bool receiveCompressedFromPeer;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }

    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
    public bool SaveCharacterToServer() => false;
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public bool m_menu;

    public World() { }
    public World(string name, string seed) { m_name = name; m_seedName = seed; m_seed = seed.GetStableHashCode(); }
}

// Holds the version numbers the game writes into its saves.
public static class Version
{
    public enum Item { Current = 110 }
    public enum World { Current = 35 }
    public const int m_playerVersion = 40;
    public const int m_worldVersion = 35;
    public const int m_itemVersion = 110;
}

// The local host world: a host sets it up through the public members (instance, m_isServer, m_world, m_uid ...).
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static bool m_loadError;
    public static bool m_isServer = true;
    public static long m_uid;
    public bool m_isDedicated;
    public bool m_publicServer;
    public string m_serverPassword = "";
    public double m_netTime;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition = Vector3.zero;
    public bool m_inPasswordDialog;
    public bool m_inConnectingScreen;

    public static World World => m_world;
    public static bool isServer => m_isServer;

    // As in the game, the net object brings up the routed RPCs and the ZDO store of this session.
    public virtual void Awake()
    {
        instance = this;
        if (m_uid == 0) m_uid = Utils.GenerateUID();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(m_isServer);
        if (ZDOMan.instance == null) new ZDOMan();
    }

    // Sets up the local host: this machine is the server, with one local peer.
    public void SetupLocalHost(World world, bool dedicated = false)
    {
        instance = this; m_world = world; m_isServer = true; m_isDedicated = dedicated;
        if (m_uid == 0) m_uid = Utils.GenerateUID();
        if (world != null && world.m_uid == 0) world.m_uid = Utils.GenerateUID();
    }

    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public DateTime GetTime() => new DateTime(1, 1, 1).AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public float GetWrappedDayTimeSeconds() => (float)(m_netTime % 1800.0);
    public void SetNetTime(double time) => m_netTime = time;
    // As in the game, the server's network time runs on with the frames, and the reference point follows the local player
    // (after the frame's moves, as the player's own net object does, so a player moved between frames keeps its object).
    private void Update() { if (m_isServer) m_netTime += Time.deltaTime; }
    private void LateUpdate() { if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position; }
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public int GetNrOfPlayers() => m_peers.Count + 1;
    public ZNetPeer GetPeer(long uid) { foreach (var p in m_peers) if (p.m_uid == uid) return p; return null; }
    public ZNetPeer GetPeer(ZRpc rpc) { foreach (var p in m_peers) if (p.m_rpc == rpc) return p; return null; }
    public ZNetPeer GetPeerByPlayerName(string name) { foreach (var p in m_peers) if (p.m_playerName == name) return p; return null; }
    public ZNetPeer GetServerPeer() { if (m_isServer) return null; foreach (var p in m_peers) if (p.m_server) return p; return null; }
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public bool IsConnected(long uid) { if (uid == m_uid) return true; return GetPeer(uid) != null; }
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public bool InPasswordDialog() => m_inPasswordDialog;
    public bool InConnectingScreen() => m_inConnectingScreen;
    /// <summary>
    /// Here any host name counts as admin whenever this machine is the server. The game checks the
    /// name against its admin list.
    /// </summary>
    public bool IsAdmin(string hostName) => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer;
    // As in the game, the world's save (worlds_local/<name>.db) keeps its persistent net objects (not the local player's own);
    // loaded back with their ids, the local host owns them, and the active area gives them their objects again.
    private static string WorldFile() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", m_world.m_name + ".db");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWorld()
    {
        if (!File.Exists(WorldFile())) return;
        var pkg = new ZPackage(File.ReadAllBytes(WorldFile()));
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = new ZDO();
            zdo.Deserialize(pkg);
            zdo.SetOwnerInternal(ZDOMan.GetSessionID());
            ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
            ZDOMan.instance.AddToSector(zdo, zdo.GetSector());
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        ZDOID own = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        var kept = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) if (zdo.Persistent && zdo.m_uid != own) kept.Add(zdo);
        var pkg = new ZPackage();
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept) zdo.Serialize(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile()));
        File.WriteAllBytes(WorldFile(), pkg.GetArray());
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) => SaveWorld(sync);
    public void Shutdown(bool save = true) { if (save) Save(true); }
}

// Routed calls between peers by uid; on this one machine a call meant for the local peer, the server (we are it)
// or everybody is delivered to the handlers registered here.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public bool m_server;
    public long m_id;
    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void SetUID(long uid) => m_id = uid;
    public long LocalId => m_id != 0 ? m_id : ZNet.GetUID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long local = LocalId;
        bool here = targetPeerID == Everybody || targetPeerID == local || (m_server && targetPeerID == GetServerPeerID());
        // A call aimed at any other peer is silently dropped here. The game forwards it through
        // the server to that peer.
        if (!here) return;
        var data = new ZPackage();
        data.Write(local);
        data.Write(targetPeerID);
        data.Write(targetZDO);
        data.Write(methodName.GetStableHashCode());
        var args = new ZPackage();
        foreach (object p in parameters ?? Array.Empty<object>()) args.WriteValue(p);
        data.Write(args);
        data.SetPos(0);
        RPC_RoutedRPC(null, data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        ZDOID targetZdo = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (!targetZdo.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(targetZdo);
            ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view == null) view = ZNetView.Find(zdo);
            view?.HandleRoutedRPC(sender, hash, args);
            return;
        }
        if (!m_functions.TryGetValue(hash, out Delegate f)) return;
        Dispatch(f, sender, args);
    }

    internal static void Dispatch(Delegate f, long sender, ZPackage args)
    {
        var ps = f.Method.GetParameters();
        var values = new object[ps.Length];
        values[0] = sender;
        for (int i = 1; i < ps.Length; i++) values[i] = args.ReadValue(ps[i].ParameterType);
        try { f.DynamicInvoke(values); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    public long GetServerPeerID() => ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : LocalId;
}

public class ZSteamSocket : ISocket
{
    /// <summary>
    /// Always reports no connection in this stub, unlike the game's Steam socket, which reports the
    /// state of its live connection.
    /// </summary>
    public bool IsConnected() => false;
    public string GetEndPointString() => "";
    public string GetHostName() => "";
    public void Close() { }
    /// <summary>
    /// No Steam callbacks are hooked up here, so both of these calls do nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static void RegisterGlobalCallbacks() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void UnregisterGlobalCallbacks() { }
}
