// Plain stand-in for the game (assembly_valheim), written from this project's calls: networked views and the scene of prefabs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Binds a GameObject to its ZDO and carries the object's RPCs.
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    internal ZDO m_zdo;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public virtual void Awake()
    {
        m_functions = new Dictionary<int, Delegate>(m_functions); // each view its own table: a copied view does not share its original's
        if (m_useInitZDO && m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) { s_views[m_zdo] = this; ZNetScene.instance?.AddInstance(m_zdo, this); }
    }

    // Every live view by its ZDO, so calls reach an object even before a scene is set up.
    internal static readonly Dictionary<ZDO, ZNetView> s_views = new Dictionary<ZDO, ZNetView>();
    internal static ZNetView Find(ZDO zdo) => zdo != null && s_views.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public virtual void OnDestroy() { if (m_zdo != null) s_views.Remove(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public void ResetZDO() { if (m_zdo != null) s_views.Remove(m_zdo); m_zdo = null; }
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetPersistent(bool persistent) { m_persistent = persistent; if (m_zdo != null) m_zdo.Persistent = persistent; }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; }
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (m_functions.TryGetValue(methodHash, out Delegate f)) ZRoutedRpc.Dispatch(f, sender, args);
    }
}

// The game's prefabs by name hash and the live instances by ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public virtual void Awake()
    {
        instance = this;
        foreach (GameObject p in GameContent.ScenePrefabs()) if (!m_prefabs.Contains(p)) m_prefabs.Add(p);
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public void AddPrefab(GameObject prefab) { if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(int hash) { m_namedPrefabs.TryGetValue(hash, out GameObject go); return go; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public List<string> GetPrefabNames() { var r = new List<string>(); foreach (var p in m_namedPrefabs.Values) r.Add(p.name); return r; }
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public ZNetView FindInstance(ZDO zdo) { if (zdo == null) return null; m_instances.TryGetValue(zdo, out ZNetView v); return v != null ? v : null; }
    public GameObject FindInstance(ZDOID id) { ZDO zdo = ZDOMan.instance?.GetZDO(id); ZNetView v = FindInstance(zdo); return v != null ? v.gameObject : null; }
    public Dictionary<ZDO, ZNetView> GetInstances() => m_instances;
    public int NrOfInstances() => m_instances.Count;

    /// <summary>
    /// Here this is always true. The game instead reports whether the zones and objects around the
    /// point have finished loading.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2i zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone) { int a = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea - 1 : 1; return Math.Abs(zone.x - refCenterZone.x) <= a && Math.Abs(zone.y - refCenterZone.y) <= a; }
    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(ZoneSystem.GetZone(point), ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);

    // Makes the GameObject of a ZDO from its prefab, the ZDO handed to the new view's Awake.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo; ZNetView.m_useInitZDO = true;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (List<ZDO> list in new[] { currentNearObjects, currentDistantObjects })
            foreach (ZDO z in list) if (!m_instances.ContainsKey(z)) CreateObject(z);
    }

    // As in the game, the object of a ZDO no longer in the active area goes, and so does a ZDO of this session's that does not persist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var current = new HashSet<ZDO>(currentNearObjects);
        current.UnionWith(currentDistantObjects);
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (current.Contains(kv.Key)) continue;
            m_instances.Remove(kv.Key);
            if (kv.Value != null) { kv.Value.ResetZDO(); UnityEngine.Object.Destroy(kv.Value.gameObject); }
            if (!kv.Key.Persistent && kv.Key.IsOwner()) ZDOMan.instance?.DestroyZDO(kv.Key);
        }
    }

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void DestroyInstance(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null) m_instances.Remove(zdo);
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // Each frame, as the game does, the ZDOs in the active area about the reference point get their objects and the others lose theirs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZoneSystem.instance.m_activeArea, ZoneSystem.instance.m_activeDistantArea, near, distant);
        CreateObjects(near, distant);
        RemoveObjects(near, distant);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { if (instance == this) instance = null; }
}
