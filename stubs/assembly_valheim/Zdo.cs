// Plain stand-in for the game (assembly_valheim), written from this project's calls: ZDO ids, data objects and their manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public ZDOID(ZPackage pkg) { m_userID = pkg.ReadLong(); m_id = pkg.ReadUInt(); }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public int CompareTo(ZDOID other) { int c = m_userID.CompareTo(other.m_userID); return c != 0 ? c : m_id.CompareTo(other.m_id); }
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

// A world object's data: values stored by name hash, read back as written.
public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public ZDOConnection m_connection;
    public bool Created;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2i m_sector;

    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; m_sector = ZoneSystem.GetZone(position); }

    public static void GetZDOIDKeys(string name, out int user, out int id) { user = (name + "_u").GetStableHashCode(); id = (name + "_i").GetStableHashCode(); }
    public void Changed() => DataRevision++;

    public bool IsValid() => !m_uid.IsNone() && (ZDOMan.instance == null || ZDOMan.instance.GetZDO(m_uid) == this);
    public ZDOID GetZDOID() => m_uid;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(int hash, byte[] bytes) { m_byteArrays[hash] = bytes; Changed(); }
    public void Set(string name, ZDOID id) { GetZDOIDKeys(name, out int u, out int i); Set(u, id.UserID); Set(i, (long)id.ID); }
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetFloat(string name, out float value) => m_floats.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetInt(string name, out int value) => m_ints.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetLong(string name, out long value) => m_longs.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetLong(int hash, out long value) => m_longs.TryGetValue(hash, out value);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetString(string name, out string value) => m_strings.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);
    public Vector3 GetVec3(string name, Vector3 defaultValue = default) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue = default) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(string name, out Vector3 value) => m_vec3.TryGetValue(name.GetStableHashCode(), out value);
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) { GetZDOIDKeys(name, out int u, out int i); return GetZDOID(new KeyValuePair<int, int>(u, i)); }
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0 || id == 0 ? ZDOID.None : new ZDOID(user, id);
    }

    public bool RemoveInt(int hash) { bool r = m_ints.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveInt(string name) => RemoveInt(name.GetStableHashCode());
    public bool RemoveFloat(int hash) { bool r = m_floats.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveFloat(string name) => RemoveFloat(name.GetStableHashCode());
    public bool RemoveLong(int hash) { bool r = m_longs.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveLong(string name) => RemoveLong(name.GetStableHashCode());
    public bool RemoveVec3(int hash) { bool r = m_vec3.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveVec3(string name) => RemoveVec3(name.GetStableHashCode());
    public bool RemoveString(int hash) { bool r = m_strings.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveString(string name) => RemoveString(name.GetStableHashCode());

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public Vector3 GetPosition() => m_position;
    // As in the game, a ZDO that moves to another zone moves to that zone's list of its manager.
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (!sector.Equals(m_sector) && ZDOMan.instance?.GetZDO(m_uid) == this) { ZDOMan.instance.RemoveFromSector(this, m_sector); ZDOMan.instance.AddToSector(this, sector); }
        m_sector = sector;
    }
    public Vector2i GetSector() => m_sector;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0L;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
    public void SetPersistent(bool persistent) => Persistent = persistent;
    public uint GetDataRevision() => DataRevision;
    public void IncreaseDataRevision() => DataRevision++;
    public override string ToString() => "ZDO:" + m_uid + " prefab:" + m_prefab;

    // Marks the data changed so it is sent again; on this one machine nothing is sent.
    public void SyncServerData() => DataRevision++;

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_owner);
        pkg.Write(Persistent); pkg.Write(Distant); pkg.Write((byte)Type);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count); foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count); foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); SetPosition(pkg.ReadVector3()); m_rotation = pkg.ReadQuaternion(); m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); Type = (ObjectType)pkg.ReadByte();
        int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_vec3[k] = pkg.ReadVector3(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_quats[k] = pkg.ReadQuaternion(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        DataRevision++;
    }
}

public struct SimulationDistance
{
    public int Near;
    public int Distant;
    public bool IncludeDistant;
    public SimulationDistance(int near, int distant, bool includeDistant = false) { Near = near; Distant = distant; IncludeDistant = includeDistant; }
}

// Keeps every ZDO of the world by id and by zone sector.
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;
    public long m_sessionID;
    public uint m_nextUid = 1u;
    public const int c_width = 512;
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[c_width * c_width];
    public Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Dictionary<int, List<ZDO>> m_portalObjects = new Dictionary<int, List<ZDO>>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public Action<ZDO> m_onZDODestroyed;

    /// <summary>
    /// The width argument is ignored here and the sector array is always 512 by 512, unlike the
    /// game, where the width given sets the sector grid.
    /// </summary>
    public ZDOMan(int width = 512) { instance = this; m_sessionID = s_sessionID = ZNet.GetUID(); }

    public static long GetSessionID() => s_sessionID != 0 ? s_sessionID : ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long owner = GetSessionID();
        ZDOID id = new ZDOID(owner, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(owner, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position) { Created = true };
        zdo.SetOwnerInternal(GetSessionID());
        if (prefabHashIn != 0) zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { if (id.IsNone()) return null; m_objectsByID.TryGetValue(id, out ZDO zdo); return zdo; }

    public int SectorToIndex(Vector2i s) { int x = s.x + c_width / 2, y = s.y + c_width / 2; return x < 0 || y < 0 || x >= c_width || y >= c_width ? -1 : y * c_width + x; }

    public void AddToSector(ZDO zdo, Vector2i sector)
    {
        int i = SectorToIndex(sector);
        if (i >= 0) { (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo); return; }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out var list)) m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    public void RemoveFromSector(ZDO zdo, Vector2i sector)
    {
        int i = SectorToIndex(sector);
        if (i >= 0) m_objectsBySector[i]?.Remove(zdo);
        else if (m_objectsByOutsideSector.TryGetValue(sector, out var list)) list.Remove(zdo);
    }

    public void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (var l in m_objectsBySector) l?.Remove(zdo);
        foreach (var l in m_objectsByOutsideSector.Values) l.Remove(zdo);
        AddToSector(zdo, zdo.GetSector());
    }

    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(sector, new SimulationDistance(area, distantArea, distantSectorObjects != null), sectorObjects, distantSectorObjects);

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = Math.Max(distance.Near, distance.Distant);
        for (int y = sector.y - far; y <= sector.y + far; y++)
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                var s = new Vector2i(x, y);
                bool near = Math.Abs(x - sector.x) <= distance.Near && Math.Abs(y - sector.y) <= distance.Near;
                List<ZDO> list = null;
                int i = SectorToIndex(s);
                if (i >= 0) list = m_objectsBySector[i]; else m_objectsByOutsideSector.TryGetValue(s, out list);
                if (list == null) continue;
                foreach (ZDO zdo in list)
                {
                    if (near) { if (!zdo.Distant || distantSectorObjects == null) sectorObjects?.Add(zdo); else distantSectorObjects.Add(zdo); }
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects)?.Add(zdo);
                }
            }
    }

    /// <summary>
    /// This stub adds every match in one call, ignores the index passed in and always returns true.
    /// The game's version walks the sectors a part per call from index and returns true only once
    /// it has finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = m_objectsByID.Count;
        return true;
    }

    public List<ZDO> GetPortals() { var r = new List<ZDO>(); foreach (var l in m_portalObjects.Values) r.AddRange(l); return r; }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.GetSector());
        foreach (var l in m_portalObjects.Values) l.Remove(zdo);
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        GameObject go = ZNetScene.instance?.FindInstance(uid);
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null) ZNetScene.instance.DestroyInstance(view);
    }

    /// <summary>
    /// Both overloads do nothing here; in the game they queue the ZDO to be sent to peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public int NrOfObjects() => m_objectsByID.Count;
}

// Named value keys of the game's objects (hashes of their names).
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_leftItemVariant = "LeftItemVariant".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "TrinketItem".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTarget".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
}

// Extra per-object data kept beside the ZDOs (connections, owners).
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned, Target }
    public static List<ZDOID> GetAllZDOIDsWithConnection() => new List<ZDOID>();
    // Reads every value of the ZDO with this id, by kind, as it was stored.
    public static bool GetData(ZDOID zid, ref FastIterableKeyValues<int, float> floats, ref FastIterableKeyValues<int, Vector3> vecs, ref FastIterableKeyValues<int, Quaternion> quats,
        ref FastIterableKeyValues<int, int> ints, ref FastIterableKeyValues<int, long> longs, ref FastIterableKeyValues<int, string> strings, ref FastIterableKeyValues<int, byte[]> byteArrays, ref ZDOConnection connection)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(zid);
        if (zdo == null) return false;
        floats = new FastIterableKeyValues<int, float>(zdo.m_floats);
        vecs = new FastIterableKeyValues<int, Vector3>(zdo.m_vec3);
        quats = new FastIterableKeyValues<int, Quaternion>(zdo.m_quats);
        ints = new FastIterableKeyValues<int, int>(zdo.m_ints);
        longs = new FastIterableKeyValues<int, long>(zdo.m_longs);
        strings = new FastIterableKeyValues<int, string>(zdo.m_strings);
        byteArrays = new FastIterableKeyValues<int, byte[]>(zdo.m_byteArrays);
        connection = zdo.m_connection;
        return true;
    }
}

// A list of key/value pairs read by index.
public struct FastIterableKeyValues<TKey, TValue>
{
    private readonly List<KeyValuePair<TKey, TValue>> m_items;
    public FastIterableKeyValues(IEnumerable<KeyValuePair<TKey, TValue>> items) { m_items = new List<KeyValuePair<TKey, TValue>>(items); }
    public int Count => m_items != null ? m_items.Count : 0;
    public KeyValuePair<TKey, TValue> this[int index] => m_items[index];
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target = ZDOID.None;
    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_type = type; m_target = target; }
}
