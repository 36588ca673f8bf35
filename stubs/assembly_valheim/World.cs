// Plain stand-in for the game (assembly_valheim), written from this project's calls: the game session, profile, zones, biomes, environment and pieces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public Vector2i(Vector2 v) { x = (int)v.x; y = (int)v.y; }
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public int Magnitude() => Math.Abs(x) + Math.Abs(y);
    public static int Distance(Vector2i a, Vector2i b) => (a - b).Magnitude();
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i o && this == o;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => x + "," + y;
}

[Serializable]
public struct Vector2s : IEquatable<Vector2s>
{
    public static readonly Vector2s zero = new Vector2s(0, 0);
    public short x;
    public short y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s o && this == o;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => x + "," + y;
}

public static class StringExtensionMethods
{
    // The game's stable string hash: the same value on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static readonly System.Random s_random = new System.Random();
    public static string s_saveDataPath = Path.Combine(Path.GetTempPath(), "valheim-save");

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : "");
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(' ');
        if (i >= 0) name = name.Substring(0, i);
        return name;
    }
    public static Camera GetMainCamera() => Camera.main;
    /// <summary>
    /// searchType is ignored in this stub: the search is always depth-first, so a match deep under
    /// an earlier child wins over a direct child further along. The game honours the breadth-first
    /// choice.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform c = aParent.GetChild(i);
            if (c.name == aName) return c;
            Transform r = FindChild(c, aName, searchType);
            if (r != null) return r;
        }
        return null;
    }
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => s_saveDataPath;
    public static long GenerateUID() { lock (s_random) { return (long)(s_random.NextDouble() * int.MaxValue) + 1; } }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static Vector3 DirectionXZ(Vector3 dir) { dir.y = 0f; return dir.normalized; }
    public static double GetTimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public static float SmoothStep(float p_Min, float p_Max, float p_X) { float x = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min)); return x * x * (3f - 2f * x); }
}

public enum IterativeSearchType { DepthFirst, BreadthFirst }

public class Localization
{
    public static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int j = i + 1;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                string word = text.Substring(i + 1, j - i - 1);
                sb.Append(m_translations.TryGetValue(word, out string t) ? t : word);
                i = j;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
    public void AddWord(string key, string value) => m_translations[key] = value;
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissing = false) => emptyStringOnMissing ? "" : bindingName;
    public string GetSelectedLanguage() => "English";
}

// Input: on this machine no button is ever pressed unless a host says so.
public static class ZInput
{
    public static readonly HashSet<string> s_down = new HashSet<string>();
    // The buttons the plug-in and the player read that the game binds to keys, on their default keys.
    public static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>
    {
        ["Map"] = KeyCode.M, ["Inventory"] = KeyCode.Tab, ["Use"] = KeyCode.E,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Attack"] = KeyCode.Mouse0,
    };
    public static bool VirtualKeyboardOpen;
    public static bool GetButtonDown(string name) => s_down.Contains(name) || s_keys.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_down.Contains(name) || s_keys.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    /// <summary>
    /// Always false in this stub. In the game this is true on the frame a bound button is released.
    /// </summary>
    public static bool GetButtonUp(string name) => false;
    public static void ResetButtonStatus(string name) => s_down.Remove(name);
    public static void SetButtonDown(string name) => s_down.Add(name);
    public static bool IsGamepadActive() => false;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static Vector2 GetJoyLeftStick(bool smooth = true) => Vector2.zero;
    /// <summary>
    /// Always 0 in this stub, unlike the game, which reads the mouse wheel.
    /// </summary>
    public static float GetMouseScrollWheel() => 0f;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_noMap;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_enemyLevelUpRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_resourceRate = 1f;
    public static float m_eventRate = 1f;
    public GameObject m_playerPrefab;
    public float m_respawnWait;
    public bool m_respawnAfterDeath;
    public float m_respawnLoadDuration = 8f;
    private float m_respawnAt = -1f; // the game time a requested respawn's search starts; below 0 when none is requested
    public PlayerProfile m_playerProfile;
    public bool m_shuttingDown;
    public bool m_inIntro;
    public bool m_firstSpawn = true;

    public virtual void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;
    /// <summary>
    /// setLogoutPoint and saveNow are ignored in this stub. It always copies the local player's
    /// data into the profile and writes the file at once.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool saveNow = true) { if (m_playerProfile != null && Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer); m_playerProfile?.Save(); }
    public static void SavePlayerProfile(PlayerProfile profile) => profile?.Save();
    public bool IsShuttingDown() => m_shuttingDown;
    public bool InIntro() => m_inIntro;
    public bool WaitingForRespawn() => m_respawnAfterDeath && Player.m_localPlayer == null;
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => m_playerDamageRate;
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => m_enemyDamageRate;
    /// <summary>
    /// Only raises the shutdown flag in this stub. The game also saves and leaves the world.
    /// </summary>
    public void Logout(bool save = true, bool changeToStartScene = true) { m_shuttingDown = true; }
    public void RequestRespawn(float delay, bool afterDeath = false) { m_respawnAfterDeath = afterDeath; m_respawnAt = Time.time + delay; m_respawnWait = 0f; }

    // Once a requested respawn's delay is over, the spawn point is looked for each frame until it is found; the player spawns there.
    public void Update()
    {
        // In this stub FindSpawnPoint always succeeds, so the spawn happens on the first frame
        // after the delay. In the game it returns false while the area is still loading.
        if (m_respawnAt < 0f || Time.time < m_respawnAt || !FindSpawnPoint(out Vector3 point, out _, Time.deltaTime)) return;
        m_respawnAt = -1f;
        SpawnPlayer(point);
    }

    // The profile's custom spawn point, else the start temple's, on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // The logout point and dt are ignored in this stub. If "StartTemple" has no icon position,
        // the search falls back to the origin's ground height.
        usedLogoutPoint = false;
        if (m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint()) { point = m_playerProfile.GetCustomSpawnPoint(); return true; }
        ZoneSystem.instance.GetLocationIcon("StartTemple", out point);
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    // A fresh local player from the player prefab, with the profile's character; the dead body it replaces leaves its character to the profile first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return Player.m_localPlayer;
        // The old body is written into the profile before it is destroyed, so LoadPlayerData below
        // gives the new body the old body's state.
        if (Player.m_localPlayer != null) { m_playerProfile.SavePlayerData(Player.m_localPlayer); ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject); }
        GameObject go = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        m_firstSpawn = false;
        return player;
    }
}

public class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public void IncrementDeaths() => this[PlayerStatType.Deaths]++;
    public float this[PlayerStatType type] { get => m_stats.TryGetValue(type, out float v) ? v : 0f; set => m_stats[type] = value; }
}

public enum PlayerStatType { Deaths, Kills, Builds, Crafts, EnemyKills, PlayerKills }

// A character's saved profile: id, name, stored player data and custom points, kept as given.
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public byte[] m_playerData;
    public bool m_usedCheats;
    public PlayerStats m_playerStats = new PlayerStats();
    public Action onReceivedInventory;
    public Dictionary<string, string> m_knownWorlds = new Dictionary<string, string>();
    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public Vector3? m_deathPoint;
    public Vector3? m_customSpawnPoint;
    public Vector3? m_homePoint;
    public Vector3? m_logoutPoint;
    public int m_saveCount;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_playerName = filename ?? "Stranger";
        m_playerID = Utils.GenerateUID();
    }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public string GetFilename() => m_filename;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        // Writes the character file: id, name and the saved player data.
        if (string.IsNullOrEmpty(m_filename)) return false;
        // This writes a much smaller record than the game's character file: a length, then a
        // package of id, name and player data. The two formats cannot be read by each other.
        var writer = new FileWriter(CharacterPath());
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_playerData ?? new byte[0]);
        byte[] data = pkg.GetArray();
        writer.m_binary.Write(data.Length);
        writer.m_binary.Write(data);
        writer.Finish();
        m_saveCount++;
        return writer.Status == FileWriter.WriterStatus.CloseSucceeded;
    }

    /// <summary>Reads the character file back (id, name and the saved player data); false when there is none.</summary>
    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(CharacterPath())) return false;
        using var reader = new BinaryReader(File.OpenRead(CharacterPath()));
        var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_playerData = pkg.ReadByteArray();
        // Save writes a missing block as an empty array. Mapping it back to null here lets
        // LoadPlayerData skip player.Load as it did before the save.
        if (m_playerData.Length == 0) m_playerData = null;
        return true;
    }

    private string CharacterPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters_local", m_filename + ".fch");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>
    /// In this stub the whole byte array is stored as the player data and nothing is parsed. The
    /// game reads a complete profile out of the bytes.
    /// </summary>
    public static PlayerProfile LoadPlayerProfileFromBytes(byte[] bytes) => new PlayerProfile { m_playerData = bytes };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
    public bool HaveDeathPoint() => m_deathPoint.HasValue;
    public Vector3 GetDeathPoint() => m_deathPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
    public void SetHomePoint(Vector3 point) => m_homePoint = point;
    public Vector3 GetHomePoint() => m_homePoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void ClearLoguoutPoint() => m_logoutPoint = null;
}

public enum LocalStorageSupport { Unknown, Full, Limited, None }

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy, SDK }
    public enum FileHelperType { Binary, Stream }
    // How saves may be stored on this machine: on local disk.
    public static LocalStorageSupport LocalStorageSupport => global::LocalStorageSupport.Full;
    public static bool Exists(string path, FileSource fileSource) => File.Exists(path);
}

// Writes a save file; on this machine it writes to disk directly and reports its status.
public class FileWriter
{
    public enum WriterStatus { Initialized, Finished, CloseSucceeded, CloseFailed, Failed }

    public BinaryWriter m_binary;
    public WriterStatus Status { get; private set; }
    public string m_path;
    public MemoryStream m_stream = new MemoryStream();

    public FileWriter(string path, FileHelpers.FileHelperType fileHelperType = FileHelpers.FileHelperType.Binary, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_path = path;
        m_binary = new BinaryWriter(m_stream);
        Status = WriterStatus.Initialized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        try
        {
            m_binary.Flush();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllBytes(m_path, m_stream.ToArray());
            Status = WriterStatus.CloseSucceeded;
        }
        catch (IOException) { Status = WriterStatus.CloseFailed; }
    }
}

[Flags]
public enum SaveSystemSessionFlags { None = 0, NoSaving = 1, WaitingForContainerReceipt = 2, EmergencySave = 4 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_flags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_flags & flag) != 0;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895, Heath = 1024 }
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public bool m_distantLodEditorHax;

    public virtual void Awake() => s_heightmaps.Add(this);
    public virtual void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps) if (h.IsPointInside(point)) return h;
        return null;
    }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) { foreach (Heightmap h in s_heightmaps) if (h.IsPointInside(point, radius)) heightmaps.Add(h); }
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }
    /// <summary>
    /// In this stub every point returns the heightmap's own y, so the terrain is flat. The game
    /// samples the terrain at the point.
    /// </summary>
    public bool GetHeight(Vector3 worldPos, out float height) { height = transform.position.y; return true; }
    public float GetHeight(int x, int y) => transform.position.y;
    /// <summary>
    /// Meadows for every point in this stub. In the game the biome varies across the world.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Biome.Meadows;
    public static Biome FindBiome(Vector3 point) { Heightmap h = FindHeightmap(point); return h != null ? h.GetBiome(point) : Biome.None; }
    public static bool AtMaxLevelDepth(Vector3 worldPos) => false;
    public int ComputeHash() => (m_width * 397) ^ transform.position.GetHashCode();
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_centerFirst;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistance;
        public float m_maxDistance;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_snapToWater;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
        public List<EnvironmentBiome> m_environments = new List<EnvironmentBiome>();
        public string m_name = "";
        public float m_groupRadius;
        public float m_maxDistanceFromSpawn;

        [Serializable]
        public class EnvironmentBiome
        {
            public string m_environment = "";
            public Heightmap.Biome m_biome;
        }
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_groundOffset;
        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    public static ZoneSystem instance;
    public static float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<string> m_tempGlobalKeysSaveClone = new List<string>();
    public Dictionary<string, Sprite> m_locationIcons = new Dictionary<string, Sprite>();

    public virtual void Awake() => instance = this;

    // The zone prefab is the game content's; the locations with a placed icon (the start temple at the spawn) stand on the ground there, on their zone's heightmap.
    public virtual void Start()
    {
        m_zonePrefab = GameContent.Location("Zone");
        foreach (KeyValuePair<string, Vector3> icon in m_locationIconPositions)
            if (GameContent.Location(icon.Key) is GameObject location)
            {
                var ground = new Vector3(icon.Value.x, GetGroundHeight(icon.Value), icon.Value.z);
                Instantiate(location, ground, Quaternion.identity);
                var zone = new GameObject("Heightmap");
                zone.transform.position = GetZonePos(GetZone(ground)) + Vector3.up * ground.y;
                zone.AddComponent<Heightmap>().m_width = (int)m_zoneSize;
            }
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    /// <summary>
    /// In this stub every zone counts as loaded. In the game only zones currently in memory do.
    /// </summary>
    public bool IsZoneLoaded(Vector2i zoneID) => true;
    public float GetGroundHeight(Vector3 p) => Top(p, LayerMask.GetMask("terrain"));
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public float GetSolidHeight(Vector3 p) => Top(p, Physics.DefaultRaycastLayers);
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetSolidHeight(p); return true; }
    // The highest collider under the point on those layers (the world's ground), or 0 where there is none.
    private static float Top(Vector3 p, int mask) => Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, mask) ? hit.point.y : 0f;
    public bool IsBlocked(Vector3 p) => false;
    public Sprite GetLocationIcon(string name) => m_locationIcons.TryGetValue(name, out Sprite s) ? s : null;
    // Where each placed location's map icon stands, by location name.
    public Dictionary<string, Vector3> m_locationIconPositions = new Dictionary<string, Vector3>();
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIconPositions.TryGetValue(name, out pos);
    public void SetLocationIcon(string name, Vector3 pos) => m_locationIconPositions[name] = pos;
    public void SetLocationIcon(string name, Sprite icon) => m_locationIcons[name] = icon;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
    [MethodImpl(MethodImplOptions.NoInlining)] public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true) => m_globalKeys.Add(keyStr);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PrepareSave() { m_tempGlobalKeysSaveClone = new List<string>(m_globalKeys); }
    /// <summary>
    /// An empty body in this stub: saved zone data is not read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Load(BinaryReader reader, Version.World version) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PokeLocalZone(Vector2s zoneID) { m_loadedZones.Add(zoneID); return true; }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    public WorldGenerator(World world) { m_world = world; instance = this; }
    /// <summary>
    /// In this stub every point is Meadows at height 0, whatever the seed. The game derives both
    /// from the world seed.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) => 0f;
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool useCache = true) { mask = Color.black; return 0f; }
    public int GetSeed() => m_world != null ? m_world.m_seed : 0;
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight = true;
    public bool m_alwaysDark;
    public Color m_ambColorNight = Color.white;
    public Color m_ambColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorDay = Color.white;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
    public bool m_psystemsOutsideOnly;
    public float m_rainCloudAlpha;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
    public string m_ambientList = "";
    public string m_musicMorning = "";
    public string m_musicEvening = "";
    public string m_musicDay = "";
    public string m_musicNight = "";
    public Color m_ambientOcclusionColor = Color.black;
    public float m_auroraIntensityDay, m_auroraIntensityEvening, m_auroraIntensityMorning, m_auroraIntensityNight;
    public float m_cloudOpacityDay = 1f, m_cloudOpacityEvening = 1f, m_cloudOpacityMorning = 1f, m_cloudOpacityNight = 1f;
    public Color m_fogColorMorning = Color.white, m_fogColorEvening = Color.white;
    public Color m_fogColorSunDay = Color.white, m_fogColorSunEvening = Color.white, m_fogColorSunMorning = Color.white, m_fogColorSunNight = Color.white;
    public Color m_sunColorDay = Color.white, m_sunColorEvening = Color.white, m_sunColorMorning = Color.white, m_sunColorNight = Color.white;
    public float m_snowBuildup;
    public float m_sunAngle = 60f;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public long m_dayLengthSec = 1200L;
    public EnvSetup m_currentEnv;
    public BiomeSector m_currentBiome;
    public Light m_dirLight;

    public virtual void Awake() { instance = this; }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public EnvSetup GetEnv(string name) { foreach (EnvSetup e in m_environments) if (e.m_name == name) return e; return null; }
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt) { m_currentEnv = env; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride() => !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiome() => m_currentBiome;
    public static bool CanSleep() => IsAfternoon() || IsNight();
    /// <summary>
    /// Night only when the debug time is on and lies outside 0.25 to 0.75. Without it this stub is
    /// always day, unlike the game, which follows its day cycle.
    /// </summary>
    public static bool IsNight() => instance != null && instance.m_debugTimeOfDay && (instance.m_debugTime < 0.25f || instance.m_debugTime > 0.75f);
    public static bool IsDay() => !IsNight();
    /// <summary>
    /// Always false in this stub. So CanSleep is true only at debug night.
    /// </summary>
    public static bool IsAfternoon() => false;
    public bool IsEnvironment(string name) => m_currentEnv != null && m_currentEnv.m_name == name;
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : 0.5f;
    public bool IsCold() => m_currentEnv != null && m_currentEnv.m_isCold;
    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet;
    public bool IsFreezing() => m_currentEnv != null && m_currentEnv.m_isFreezing;
}

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { VeryLow, Low, Med, High }

    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public float m_maxAlt = 1000f;
        public float m_minAlt = 27f;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public float m_randomOffset;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public Quality m_quality = Quality.High;
    public virtual void Awake() => instance = this;
    public void ClearAll() { }
    public void ResetGrass(Vector3 center, float radius) { }
    public bool IsGrassPatchedAt(Vector3 p) => false;
}

public enum LiquidType { Water, Tar, All = 10 }

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;
    public bool m_useGlobalWind = true;
    public virtual void Awake() => s_instances.Add(this);
    public virtual void OnDestroy() => s_instances.Remove(this);
    public static List<WaterVolume> Instances => s_instances;
    /// <summary>
    /// A flat surface at the zone water level plus the offset, with waves ignored in this stub.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + m_surfaceOffset;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupMaterial() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMaterials() { }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    /// <summary>
    /// The liquid type and waves are ignored in this stub. Tar and water report the same level.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    /// <summary>
    /// previousAndOut is neither read nor set in this stub.
    /// </summary>
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut) => p.y < GetLiquidLevel(p);
}

public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public bool m_canBeRemoved = true;
    public bool m_targetNonPlayerBuilt = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public ZNetView m_nview;
    public long m_creator;

    public virtual void Awake() { s_allPieces.Add(this); m_nview = GetComponent<ZNetView>(); if (m_nview?.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L); }
    public virtual void OnDestroy() => s_allPieces.Remove(this);
    public static List<Piece> GetAllPieces() => s_allPieces;
    public void SetCreator(long uid) { m_creator = uid; m_nview?.GetZDO()?.Set(ZDOVars.s_creator, uid); }
    public long GetCreator() => m_creator;
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool CanBeRemoved() => m_canBeRemoved;
    /// <summary>
    /// An empty body in this stub. In the game the recoverable resources are dropped.
    /// </summary>
    public void DropResources(HitData hitData = null) { }
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++) { Transform c = transform.GetChild(i); if (c.CompareTag("snappoint")) points.Add(c); }
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_triggerPrivateArea = true;
    public HitData.DamageModifiers m_damages;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public ZNetView m_nview;

    public virtual void Awake() { s_allInstances.Add(this); m_nview = GetComponent<ZNetView>(); }
    public virtual void OnDestroy() => s_allInstances.Remove(this);
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealthPercentage() => m_nview?.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The full hit total is taken off the health in this stub, with m_damages resistances not
        // applied. The game scales the damage by the piece's modifiers.
        float health = (m_nview?.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health) - hit.GetTotalDamage();
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        // Nothing is dropped in this stub. The game drops resources on destruction.
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateWear(float time) { }
    public bool Repair() { m_nview?.GetZDO()?.Set(ZDOVars.s_health, m_health); return true; }
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public float m_spawnUpVel = 5f;
    public EffectList m_removeEffect = new EffectList();
    public ZNetView m_nview;
    public Container m_container;
    public long m_ownerUID;
    public string m_ownerName = "";

    public virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_container = GetComponent<Container>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName; m_ownerUID = ownerUID;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) { zdo.Set(ZDOVars.s_ownerName, ownerName); zdo.Set(ZDOVars.s_owner, ownerUID); }
    }

    public long GetOwner() => m_nview?.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, m_ownerUID) : m_ownerUID;
    public string GetOwnerName() => m_nview?.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, m_ownerName) : m_ownerName;
    public string GetHoverText() => GetOwnerName();
    public string GetHoverName() => m_text;
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_container != null && m_container.TakeAll(character);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public virtual void Awake() => m_allAreas.Add(this);
    public virtual void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabledByDefault;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    /// <summary>
    /// Always true in this stub. The game refuses points inside enabled wards the player may not
    /// use.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
    public static bool InsideFactionArea(Vector3 point, Character.Faction faction) => false;
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var r = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null && (e.m_variant < 0 || variant < 0 || e.m_variant == variant)) r.Add(UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot));
        return r.ToArray();
    }
    public bool HasEffects() { foreach (EffectData e in m_effectPrefabs) if (e.m_enabled && e.m_prefab != null) return true; return false; }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public string m_statusEffect = "";
    public bool m_playerOnly;
    public virtual void Awake() => s_allAreas.Add(this);
    public virtual void OnDestroy() => s_allAreas.Remove(this);
    /// <summary>
    /// In this stub an area reaches a fixed 5 units around its position. In the game the reach
    /// comes from the area's collider.
    /// </summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) { foreach (EffectArea a in s_allAreas) if ((a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < 5f + radius) return a; return null; }
    public Type GetEffectType() => m_type;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer;
    public static float s_sfxVolume = 1f;
    public virtual void Awake() => instance = this;
    public static float GetSFXVolume() => s_sfxVolume;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public AudioSource m_musicSource;
    public float m_currentMusicVolMax = 1f;
    public UnityEngine.Audio.AudioMixerGroup m_musicMixer;
    public virtual void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCurrentMusic(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMusic(float dt) { }
    public void TriggerMusic(string name) { }
    public void Reset() { }
}

public static class CinematicsManager
{
    public static bool s_playing;
    public static bool IsPlaying() => s_playing;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public virtual void Awake() => instance = this;
    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name);
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = Array.Empty<AudioClip>();
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public bool m_distanceReverb = true;
    public bool m_useCustomReverbDistance;
    public float m_customReverbDistance = 10f;
    public bool m_playOnAwake = true;
    public int m_hash;
    public int m_maxConcurrentSources;
    public bool m_playThroughController = true;
    public bool m_useVibration;
    public float m_volumeModifier = 1f;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
    public float GetVolumeModifier() => m_volumeModifier;
    public void Play() { }
    public void Stop() { }
    public bool IsPlaying() => false;
    public void FadeOut() { }
    // Called when the sound object goes away.
    internal Action<ZSFX> OnDestroyingSfx;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public void Trigger() => Trigger(m_timeout);
    /// <summary>
    /// An empty body in this stub, so nothing is destroyed. In the game the object is destroyed
    /// after the timeout.
    /// </summary>
    public void Trigger(float timeout) { }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }
    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum MotionType { Jog = 1, Run = 2, Sneak = 4, Climbing = 8, Swimming = 16, Land = 32, Walk = 64 }
    [Flags]
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048, Everything = 4095 }
    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();
    }
    public List<StepEffect> m_effects = new List<StepEffect>();
}

public class Odin : MonoBehaviour { }
public class Raven : MonoBehaviour { }
public class Valkyrie : MonoBehaviour { }

// Thor's flight across the sky in a thunderstorm: moves forward at its speed until its time is up.
public class ThorFly : MonoBehaviour
{
    public float m_speed = 100f;
    public float m_ttl = 10f;
    private float m_timer;
    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer > m_ttl) { UnityEngine.Object.Destroy(gameObject); return; }
        transform.position = transform.position + transform.forward * (m_speed * Time.deltaTime);
    }
}

public class Thunder : MonoBehaviour
{
    public float m_strikeIntervalMin = 3f;
    public float m_strikeIntervalMax = 10f;
    public GameObject m_thunderPrefab;
    public GameObject m_thorPrefab;
    public float m_flashDistanceMin = 50f;
    public float m_flashDistanceMax = 200f;
}

public static class ZLog
{
    public static readonly List<string> s_lines = new List<string>();
    /// <summary>
    /// All four levels go into s_lines in this stub. The game writes them to Unity's log.
    /// </summary>
    public static void Log(object o) => s_lines.Add(o?.ToString() ?? "");
    public static void LogWarning(object o) => s_lines.Add(o?.ToString() ?? "");
    public static void LogError(object o) => s_lines.Add(o?.ToString() ?? "");
    public static void DevLog(object o) => s_lines.Add(o?.ToString() ?? "");
}

public class TeleportWorld : MonoBehaviour { public float m_activationRange = 5f; public string GetText() => ""; }
public class SpawnArea : MonoBehaviour { public float m_spawnRadius = 2f; public float m_levelupChance = 15f; public int m_maxTotal = 20; }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; public int m_minLevel = 1; public int m_maxLevel = 1; }
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; public int m_amount = 1; public bool m_respawnTimeMinutes; }
public class MineRock : MonoBehaviour { public float m_health = 2f; public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public float m_health = 2f; public DropTable m_dropItems = new DropTable(); }
public class Destructible : MonoBehaviour { public float m_health = 1f; public GameObject m_spawnWhenDestroyed; }
public class LocationProxy : MonoBehaviour { public void SpawnLocation(int hash, int seed, bool spawnNow) { } }
/// <summary>
/// IsBurning is always true in this stub. In the game it depends on the fuel left.
/// </summary>
public class Fireplace : MonoBehaviour { public GameObject m_emptyObject, m_enabledObject, m_enabledObjectHigh, m_enabledObjectLow, m_fullObject, m_halfObject; public float m_maxFuel = 10f; public float m_secPerFuel = 3f; public bool IsBurning() => true; }
public class DungeonGenerator : MonoBehaviour { public int m_maxRooms = 3; public int m_minRooms = 20; public void Generate(ZoneSystem.SpawnMode mode) { } }
public class Door : MonoBehaviour { public string m_name = "door"; public bool m_canNotBeClosed; }
public class ButtonSfx : MonoBehaviour { public GameObject m_sfxPrefab; public GameObject m_sfxPrefabVibrationOnly; }

public class TerrainModifier : MonoBehaviour { public float m_levelRadius = 2f; public bool m_level; public bool m_smooth; public bool m_paintCleared = true; }
public class PlayerController : MonoBehaviour
{
    public static bool m_mouseSens;
    public Player m_character;
    [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { }
}

// Draws many copies of one mesh (grass and ground cover); nothing is drawn on this machine.
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public bool m_frustumCull = true;
    public bool m_useLod;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;
    public ShadowCastingMode m_shadowCasting;
    public void AddInstance(Vector3 pos, Quaternion rot, float scale) { }
    public void AddInstance(Vector3 pos, Quaternion rot) { }
    public void Clear() { }
}

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public float m_localEmission = 2f;
    public float m_localRange = 10f;
    public float m_distantEmission = 1f;
    public virtual void Awake() => instance = this;
}



// The altar stone of a boss: its lit mesh and the item it takes.
public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
    public EffectList m_activateStep = new EffectList();
    public MeshRenderer m_mesh;
    public int m_emissiveMaterialIndex;
    public Color m_activeEmissiveColor = Color.white;
    public bool IsActivated() => m_itemStand != null && m_itemStand.HaveAttachment();
}

public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    private ItemDrop.ItemData m_attached;
    public bool HaveAttachment() => m_attached != null;
    public void SetAttachment(ItemDrop.ItemData item) => m_attached = item;
    public ItemDrop.ItemData GetAttachment() => m_attached;
}
