// Stand-in for Unity's UnityEngine.CoreModule object model: Object (with "fake null" for destroyed objects),
// GameObject, Component, Behaviour, MonoBehaviour (messages called by name), Transform/RectTransform hierarchy
// maths, ScriptableObject, Instantiate cloning, Find*, and the serialization attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        static int s_NextId;
        readonly int m_InstanceID = -2 * System.Threading.Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { EngineLoop.s_Objects.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) { m_Name = v ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) { if (other != null && !(other is Object)) return false; return Compare(this, (Object)other); }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Compare(Object x, Object y)
        {
            bool xn = (object)x == null || x.m_Destroyed, yn = (object)y == null || y.m_Destroyed;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => !Compare(exists, null);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            EngineLoop.s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Mathf.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Given a child, this stub marks that child's root as kept across loads, whereas Unity
            // only applies DontDestroyOnLoad to root objects and logs a warning otherwise.
            var root = go.transform.root.gameObject; root.m_DontDestroy = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone.Instantiate(original, null, true, position, rotation);

        internal static IEnumerable<T> Live<T>(bool includeInactive)
        {
            var list = EngineLoop.s_Objects;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                if (o.m_Destroyed || !(o is T t)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is Behaviour b && !b.enabled) continue;
                }
                yield return t;
            }
        }
        static T[] Found<T>(bool inactive, FindObjectsSortMode mode) where T : Object
        {
            var l = new List<T>(Live<T>(inactive));
            if (mode == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return l.ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Found<T>(false, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Found<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode);
        public static T FindFirstObjectByType<T>() where T : Object { foreach (var o in Live<T>(false)) return o; return null; }

        // Holds the engine-side copy of an asset (Material, Mesh, Texture, ...): a field-by-field copy with a new identity.
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            typeof(Object).GetField("m_InstanceID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, -2 * System.Threading.Interlocked.Increment(ref s_NextId));
            EngineLoop.s_Objects.Add(c); return c;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_DontDestroy;
        internal int m_Scene = SceneManagement.SceneManager.s_ActiveHandle;
        internal Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_Transform = (Transform)AddInternal(rect ? typeof(RectTransform) : typeof(Transform), false);
            if (components != null) foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any integer is accepted as a layer in this stub, whereas Unity only allows layers 0 to
        /// 31 and logs an error for values outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which raises an error when
        /// the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform?.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }
        public SceneManagement.Scene scene => new SceneManagement.Scene(m_DontDestroy || (m_Transform != null && m_Transform.root.gameObject.m_DontDestroy) ? SceneManagement.Scene.DontDestroyHandle : m_Transform != null && m_Transform.root != m_Transform ? m_Transform.root.gameObject.m_Scene : m_Scene);
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value; EngineLoop.RefreshSubtree(this);
        }

        internal Component AddInternal(Type type, bool lifecycle)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent: invalid type " + type); return null; }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && GetComponent(rt) == null && !typeof(Transform).IsAssignableFrom(rt)) AddInternal(rt, lifecycle);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this; m_Components.Add(c);
            if (c is Collider col) Physics.s_Colliders.Add(col);
            c.OnAddedInternal();
            if (lifecycle) EngineLoop.AfterAdd(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => AddInternal(componentType, true);

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t); }
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, l, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results, false); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent) if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (var t = m_Transform; t != null; t = t.m_Parent) if (includeInactive || t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.m_Components) if (c is T x && !c.m_Destroyed) results.Add(x);
        }
        static void Collect<T>(GameObject go, bool inactive, List<T> into, bool firstOnly)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T t && !c.m_Destroyed) { into.Add(t); if (firstOnly) return; }
            foreach (var ch in go.m_Transform.m_Children.ToArray()) { Collect(ch.gameObject, inactive, into, firstOnly); if (firstOnly && into.Count > 0) return; }
        }

        public static GameObject Find(string name)
        {
            foreach (var g in Live<GameObject>(false))
                if (name.Contains("/") ? PathOf(g.transform).EndsWith(name.TrimStart('/')) && (!name.StartsWith("/") || PathOf(g.transform) == name.TrimStart('/')) : g.name == name) return g;
            return null;
        }
        static string PathOf(Transform t) => t.m_Parent == null ? t.name : PathOf(t.m_Parent) + "/" + t.name;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        // Private storage: a reflective field copy between components (as games do) must not move a component.
        GameObject m_Owner;
        internal GameObject m_GameObject { get => m_Owner; set => m_Owner = value; }
        internal virtual void OnAddedInternal() { }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string v) { if (m_GameObject != null) m_GameObject.name = v; else base.SetName(v); }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        /// <summary>
        /// This stub only compares strings, so an undefined tag simply gives false, unlike Unity,
        /// which also reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_GameObject.tag == tag;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) EngineLoop.UpdateEnabled(mb); } }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_OnEnableCalled, m_Started, m_Destroying;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutines(this, c => c == routine || c.m_Root == routine);
        public void Invoke(string methodName, float time) => StartCoroutine(EngineLoop.InvokeLater(this, methodName, time, -1f));
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(so, "Awake", null); EngineLoop.Send(so, "OnEnable", null);
            return so;
        }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        protected Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

        public Matrix4x4 localToWorldMatrix => m_Parent == null ? Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale) : m_Parent.localToWorldMatrix * Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);

        public Vector3 TransformPoint(Vector3 p) { var q = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p); return m_Parent == null ? q : m_Parent.TransformPoint(q); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformVector(Vector3 v) { var q = m_LocalRotation * Vector3.Scale(m_LocalScale, v); return m_Parent == null ? q : m_Parent.TransformVector(q); }
        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0f ? 0f : a.x / s.x, s.y == 0f ? 0f : a.y / s.y, s.z == 0f ? 0f : a.z / s.z);

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An out-of-range index throws the List indexer's ArgumentOutOfRangeException in this
        /// stub, whereas Unity throws its own UnityException for a transform child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("SetParent: cannot parent a transform to its own child"); return; }
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                m_LocalScale = Div(scale, ps);
            }
            if (m_GameObject != null) EngineLoop.RefreshSubtree(m_GameObject);
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true; return false; }
        /// <summary>
        /// A root transform is left where it is in this stub, whereas Unity also reorders root
        /// objects among the scene's top-level objects.
        /// </summary>
        public void SetSiblingIndex(int index) { if (m_Parent == null) return; var l = m_Parent.m_Children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null; foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null; t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }

    // Instantiate: deep clone of a GameObject hierarchy (serialized fields of the components copied, references into the
    // cloned hierarchy remapped to the copies), or a field copy of an asset.
    static class Clone
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) { var a = original.CloneAsset(); a.name = original.name + "(Clone)"; return a; }
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            var root = CopyTree(srcGo, map, made);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map);
            var rt = root.transform;
            if (pos.HasValue) { rt.m_LocalPosition = pos.Value; rt.m_LocalRotation = rot.Value; }
            else { rt.m_LocalPosition = srcGo.transform.position; rt.m_LocalRotation = srcGo.transform.rotation; rt.m_LocalScale = srcGo.transform.lossyScale; }
            if (parent != null)
            {
                if (pos.HasValue || worldStays) { rt.SetParent(parent, true); }
                else
                {
                    rt.SetParent(parent, false); rt.m_LocalPosition = srcGo.transform.m_LocalPosition; rt.m_LocalRotation = srcGo.transform.m_LocalRotation; rt.m_LocalScale = srcGo.transform.m_LocalScale;
                }
            }
            foreach (var g in made) g.m_Scene = SceneManagement.SceneManager.s_ActiveHandle;
            EngineLoop.RefreshSubtree(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            made.Add(go);
            go.m_ActiveSelf = src.m_ActiveSelf; go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            map[src] = go; map[src.transform] = go.transform;
            var t = go.transform; var s = src.transform;
            t.m_LocalPosition = s.m_LocalPosition; t.m_LocalRotation = s.m_LocalRotation; t.m_LocalScale = s.m_LocalScale;
            if (s is RectTransform) CopyFields(s, t, map);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go; go.m_Components.Add(nc);
                if (nc is Collider col) Physics.s_Colliders.Add(col);
                nc.OnAddedInternal();
                if (nc is MonoBehaviour mb) EngineLoop.s_Behaviours.Add(mb);
                map[c] = nc;
            }
            foreach (var ch in s.m_Children)
            {
                if (ch.m_Destroyed) continue;
                var cg = CopyTree(ch.gameObject, map, made);
                cg.transform.m_Parent = t; t.m_Children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();
        static List<FieldInfo> FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            var engine = typeof(Object).Assembly;
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsNotSerialized) continue;
                    if (t.Assembly == engine) { if (t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform)) continue; }
                    else if (f.IsInitOnly || !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    list.Add(f);
                }
            s_Fields[type] = list; return list;
        }
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(src.GetType()))
            {
                var v = f.GetValue(src);
                if (f.DeclaringType.Assembly != typeof(Object).Assembly && !Serializable(f.FieldType) && !(v is Object)) continue;
                f.SetValue(dst, Convert(v, map, 0, f.DeclaringType.Assembly == typeof(Object).Assembly));
            }
            if (src is Behaviour sb && dst is Behaviour db) typeof(Behaviour).GetField("m_Enabled", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, sb.enabled);
        }
        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType && t.Namespace == "UnityEngine"
            || t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || (t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly);
        static object Convert(object v, Dictionary<Object, Object> map, int depth, bool engineField)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType && t.Namespace == "UnityEngine") return v;
            if (depth > 10) return null;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(Convert(arr.GetValue(i), map, depth + 1, engineField), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(Convert(e, map, depth + 1, engineField));
                return nl;
            }
            if (engineField && v is ICloneable cl && !(v is string)) return cl.Clone();
            if (engineField && t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>))) return Activator.CreateInstance(t, v);
            if (engineField || t.IsValueType || !t.IsSerializable || typeof(Delegate).IsAssignableFrom(t)) return v;
            // The copy is made without running any constructor, so field initializers never apply
            // and NonSerialized fields end up null or zero; Unity runs the class's default
            // constructor when it deserializes such objects.
            var copy = FormatterServices.GetUninitializedObject(t);
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.IsNotSerialized ? null : Convert(f.GetValue(v), map, depth + 1, false));
            return copy;
        }
    }
}
