// Plain stand-in for the Unity engine (object model), written from this project's calls.
// A GameObject holds its components and a Transform hierarchy; AddComponent runs Awake and OnEnable;
// Destroy marks objects destroyed so that the engine's "== null" test holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#. GameObjects keep a component list and a Transform
    /// tree, and are registered in a static list so that lookups can search them. Reflection
    /// delivers Awake, OnEnable, OnDisable and OnDestroy whenever activity, enabling or destruction
    /// changes. Destroyed objects are only flagged, so the overloaded == and bool conversion report
    /// them as null. Instantiate copies a hierarchy field by field and then re-points references
    /// among the copies at the copies.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_NextId;
        private readonly int m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId);
        private string m_Name = "";
        internal bool m_Destroyed;

        // Loaded objects that live outside the scene hierarchy (materials, meshes, textures, scriptable objects...).
        private static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();

        public Object()
        {
            if (!(this is Component) && !(this is GameObject)) lock (s_Assets) s_Assets.Add(new WeakReference<Object>(this));
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // --- destruction -------------------------------------------------------------------------------

        private struct PendingDestroy { public Object Target; public float Due; }
        private static readonly List<PendingDestroy> s_Pending = new List<PendingDestroy>();

        /// <summary>
        /// With no delay, the object is torn down here at once, unlike Unity, which keeps it alive
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { s_Pending.Add(new PendingDestroy { Target = obj, Due = Time.time + t }); return; }
            obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so an asset is destroyed either
        /// way, unlike Unity, which refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj, 0f);

        // Runs the delayed Destroy(obj, t) calls whose time has come (called when the host advances Time).
        internal static void RunPendingDestroys()
        {
            for (int i = 0; i < s_Pending.Count; i++)
            {
                if (s_Pending[i].Due > Time.time) continue;
                Object target = s_Pending[i].Target;
                s_Pending.RemoveAt(i--);
                if (!IsNull(target)) target.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        /// <summary>
        /// This does nothing in this stub, unlike Unity, which moves the object into a separate
        /// scene that survives scene loads. No scene unloading happens here, so objects are never
        /// lost this way.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // --- instantiation -------------------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, false, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = GameObject.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            Transform t = clone.transform;
            if (worldPositionStays)
            {
                t.SetPositionAndRotation(sourceGo.transform.position, sourceGo.transform.rotation);
                t.localScale = sourceGo.transform.lossyScale;
            }
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (placed) { t.position = position; t.rotation = rotation; }
            GameObject.FixReferences(map);
            clone.RunAwakeIfActive();
            return original is GameObject ? clone : map[original];
        }

        internal object MemberwiseCloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_Destroyed = false;
            typeof(Object).GetField(nameof(m_InstanceID), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, System.Threading.Interlocked.Decrement(ref s_NextId));
            if (!(copy is Component)) lock (s_Assets) s_Assets.Add(new WeakReference<Object>(copy));
            return copy;
        }

        // A copy of an object outside the hierarchy; types holding their own collections copy those too.
        internal virtual Object CloneAsset() => (Object)MemberwiseCloneObject();

        // --- lookups ------------------------------------------------------------------------------------

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in FindAll(typeof(T), false)) return (T)o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        private static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (IsNull(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.m_Components.ToArray())
                    if (type.IsInstanceOfType(c) && !IsNull(c)) yield return c;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) yield break;
            WeakReference<Object>[] assets;
            lock (s_Assets)
            {
                s_Assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                assets = s_Assets.ToArray();
            }
            foreach (WeakReference<Object> w in assets)
                if (w.TryGetTarget(out Object o) && type.IsInstanceOfType(o)) yield return o;
        }

        // --- engine messages (private methods found by reflection, as the engine does) ------------------

        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void SendMessageTo(object target, string method)
        {
            Type type = target.GetType();
            if (!s_Messages.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_Messages[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            SendMessageTo(so, "Awake");
            SendMessageTo(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            SendMessageTo(this, "OnDisable");
            SendMessageTo(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        private Transform m_Transform;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, c => typeof(RectTransform).IsAssignableFrom(c));
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
            s_All.Add(this);
            foreach (Type c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// This always gives the active scene, unlike Unity, which gives the scene the object
        /// actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) OnHierarchyActiveChanged(isActive);
        }

        private void OnHierarchyActiveChanged(bool active)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (active) c.Activate();
                else if (c is Behaviour b && b.enabled && c.m_Awoken) SendMessageTo(c, "OnDisable");
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) child.gameObject.OnHierarchyActiveChanged(active);
        }

        internal void RunAwakeIfActive()
        {
            if (activeInHierarchy) OnHierarchyActiveChanged(true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                m_Transform.MoveTo(replacement);
                m_Components[m_Components.IndexOf(m_Transform)] = replacement;
                m_Transform.m_Destroyed = true;
                m_Transform = replacement;
                replacement.Attach(this);
                return replacement;
            }
            // A UI graphic lives on a RectTransform, which the engine adds with it.
            if (typeof(UI.Graphic).IsAssignableFrom(componentType)) AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            m_Components.Add(c);
            if (activeInHierarchy) c.Activate();
            // A particle system draws through its renderer, which the engine adds with it.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) list.Add(t);
            return list.ToArray();
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive, true);
        // The object asked is searched even while inactive (callers read a label of a hidden button); inactive children are skipped unless includeInactive.
        private Component GetComponentInChildren(Type type, bool includeInactive, bool root = false)
        {
            if (!root && !includeInactive && !m_ActiveSelf) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform child in m_Transform.m_Children)
            {
                Component found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(list, includeInactive);
            return list.FindAll(type.IsInstanceOfType).ToArray();
        }
        private void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) list.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                child.gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.parent == null && slash > 0 && go.name == path.Substring(0, slash))
                    {
                        Transform found = go.transform.Find(path.Substring(slash + 1));
                        if (found != null) return found.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is an empty Mesh that only carries the primitive's name, unlike Unity,
            // which assigns its built-in primitive geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Cylinder falls through to a MeshCollider here, unlike Unity, whose cylinder
                // primitive gets a CapsuleCollider. Plane and Quad get a MeshCollider in both.
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool active = activeInHierarchy;
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_Components.ToArray()) c.Teardown(active);
            m_Transform.DetachFromParent();
            base.DestroyNow();
            s_All.Remove(this);
        }

        // Copies this GameObject, its components (shallow field copy) and its children.
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name);
            map[source] = clone;
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            clone.RemoveFromRegistryWhileBuilding();
            if (source.m_Transform.GetType() != clone.m_Transform.GetType()) clone.AddComponent(source.m_Transform.GetType());
            clone.m_Transform.CopyLocalFrom(source.m_Transform);
            map[source.m_Transform] = clone.m_Transform;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                // Unity's Instantiate copies serialized arrays and lists. This copy is memberwise,
                // so a list or array field stays shared between the original component and its
                // clone.
                var copy = (Component)c.MemberwiseCloneObject();
                copy.Attach(clone);
                copy.m_Awoken = false;
                clone.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.m_Transform.SetParentRaw(clone.m_Transform);
            }
            s_All.Add(clone);
            return clone;
        }

        private void RemoveFromRegistryWhileBuilding() => s_All.Remove(this);

        // Points references held by cloned components at the cloned objects, and gives their events no listeners, as the engine does.
        internal static void FixReferences(Dictionary<Object, Object> map)
        {
            foreach (Object o in new List<Object>(map.Values))
            {
                if (!(o is Component c) || c is Transform) continue;
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = f.GetValue(c);
                        if (value is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(value.GetType()));
                        if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                        if (value is Object ov && map.TryGetValue(ov, out Object replacement)) f.SetValue(c, replacement);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject m_GameObject;
        internal bool m_Awoken;

        internal void Attach(GameObject go) { m_GameObject = go; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        internal virtual void Activate()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendMessageTo(this, "Awake");
            }
            if (this is Behaviour b && b.enabled && !m_Destroyed) SendMessageTo(this, "OnEnable");
        }

        internal void Teardown(bool wasActive)
        {
            if (m_Destroyed) return;
            if (wasActive && this is Behaviour b && b.enabled && m_Awoken) SendMessageTo(this, "OnDisable");
            if (m_Awoken) SendMessageTo(this, "OnDestroy");
            m_Destroyed = true;
        }

        internal override void DestroyNow()
        {
            // A Transform is silently left alone here. Unity also refuses to destroy a Transform,
            // but it logs an error when asked to.
            if (m_Destroyed || this is Transform) return;
            Teardown(m_GameObject != null && m_GameObject.activeInHierarchy);
            m_GameObject?.m_Components.Remove(this);
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || gameObject == null || !gameObject.activeInHierarchy || !m_Awoken) return;
                SendMessageTo(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Transform m_Parent;
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
            => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // --- hierarchy -------------------------------------------------------------------------------------

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this)) throw new InvalidOperationException("A transform cannot be parented to itself or its child.");
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
                localScale = new Vector3(ps.x != 0f ? worldScale.x / ps.x : 0f, ps.y != 0f ? worldScale.y / ps.y : 0f, ps.z != 0f ? worldScale.z / ps.z : 0f);
            }
            if (!wasActive && gameObject.activeInHierarchy) gameObject.RunAwakeIfActive();
            else if (wasActive && !gameObject.activeInHierarchy)
                foreach (Behaviour b in gameObject.GetComponentsInChildren<Behaviour>(true))
                    if (b.enabled && b.m_Awoken) SendMessageTo(b, "OnDisable");
        }

        internal void SetParentRaw(Transform parent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }
        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        internal void CopyLocalFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            CopyExtraFrom(other);
        }
        internal virtual void CopyExtraFrom(Transform other) { }

        // Hands place and hierarchy over to the Transform that replaces this one (AddComponent<RectTransform>).
        internal void MoveTo(Transform replacement)
        {
            replacement.CopyLocalFrom(this);
            Transform parent = m_Parent;
            if (parent != null) parent.m_Children[parent.m_Children.IndexOf(this)] = replacement;
            replacement.m_Parent = parent;
            m_Parent = null;
            foreach (Transform child in m_Children) { child.m_Parent = replacement; replacement.m_Children.Add(child); }
            m_Children.Clear();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (current == null) return null;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.gameObject.name == part) { next = child; break; }
                current = next;
            }
            return current;
        }
        public Transform FindChild(string n) => Find(n);

        /// <summary>
        /// A root transform always reports 0, and SetSiblingIndex does nothing for it, unlike
        /// Unity, which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Enumerates a copy of the children, so the loop body may reparent or destroy them.
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // No layout pass runs here: the anchored position is kept as the local x/y.
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        // Lower-left and upper-right corners relative to the anchors.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize(), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            Vector2 parentSize = ParentSize();
            int i = (int)axis;
            s[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint(fourCornersArray[i]);
        }

        /// <summary>
        /// This is empty because this stub runs no layout. Unity recalculates the rect here.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        internal override void CopyExtraFrom(Transform other)
        {
            if (!(other is RectTransform r)) return;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            sizeDelta = r.sizeDelta;
        }
    }
}
