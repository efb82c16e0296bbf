// Stand-in for Unity's core object model (Object, GameObject, Component, Transform, MonoBehaviour, Time): a frame loop the host drives, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type type) => m_Type0 = type; }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                Transform src = Root(original);
                return Engine.Clone(original, null, src.position, src.rotation, true);
            }
            // Any other object is copied shallowly, so arrays, lists and nested objects stay
            // shared with the original and the copy keeps its hash code, while Unity's Instantiate
            // duplicates the serialized data into a new object.
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Transform src = Root(original);
            return worldPositionStays
                ? Engine.Clone(original, parent, src.position, src.rotation, true)
                : Engine.Clone(original, parent, src.localPosition, src.localRotation, false);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Clone(original, parent, position, rotation, true);
        static Transform Root(Object o) => o is GameObject g ? g.transform : ((Component)o).transform;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.pendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// The body is empty because nothing here loads scenes; Unity moves the object's root into
        /// a scene that survives loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return Engine.SceneObjects(includeInactive).Cast<T>().ToArray();
            return Engine.SceneObjects(includeInactive).SelectMany(g => g.comps).OfType<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity sends Awake and OnEnable to a newly created ScriptableObject; this stub sends
        /// neither.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool isPrefabHolder;
        bool active = true;
        string objectTag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type trType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Activator.CreateInstance(trType, true);
            tr.go = this;
            comps.Add(tr);
            Engine.all.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any int is accepted here, while Unity only takes layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
        /// defined in its tag list; CompareTag likewise just compares strings.
        /// </summary>
        public string tag { get => objectTag; set => objectTag = value; }
        public bool CompareTag(string t) => objectTag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && !isPrefabHolder && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        // As Unity's lookups see a prefab asset: active by its own activeSelf chain up to the holder.
        bool activeForLookup => active && !destroyed && (tr.parent == null || tr.parent.gameObject.isPrefabHolder || tr.parent.gameObject.activeForLookup);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 == typeof(RectTransform) && !(tr is RectTransform)) Engine.SwapTransform(this, new RectTransform());
                else if (!typeof(Transform).IsAssignableFrom(req.m_Type0) && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        /// <summary>
        /// The walk checks every parent whatever its active state, while Unity's
        /// GetComponentInParent without includeInactive skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = tr; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeForLookup) yield break;
            yield return this;
            foreach (Transform child in tr.children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The cube mesh here gets only a name and unit bounds, not the vertices of Unity's
            // built-in cube.
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public override string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            // On an inactive object the first Advance only marks the coroutine done, without the
            // error Unity logs when it refuses to start one, and a Coroutine is still returned.
            Engine.Advance(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in Engine.coroutines) if (c.owner == this) c.done = true; }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal float resumeAt;
        internal Coroutine waitFor;
    }

    public class Transform : Component, IEnumerable
    {
        [SerializeField] Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        /// <summary>
        /// Only position checks for destruction; these and the other members read a destroyed
        /// transform freely, where Unity throws MissingReferenceException.
        /// </summary>
        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 position
        {
            // Like Unity, a destroyed transform refuses to be read.
            get => destroyed ? throw new MissingReferenceException("The object of type 'Transform' has been destroyed but you are still trying to access it.")
                 : parentT == null ? m_LocalPosition : parentT.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? m_LocalRotation : parentT.rotation * m_LocalRotation;
            set => m_LocalRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? m_LocalScale : Vector3.Scale(parentT.lossyScale, m_LocalScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - m_LocalPosition);
            return new Vector3(v.x / m_LocalScale.x, v.y / m_LocalScale.y, v.z / m_LocalScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        /// <summary>
        /// Nothing here stops p from being this transform or one of its descendants, which Unity
        /// refuses; such a parent would make the parent chain loop.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.ActiveChanged(gameObject, was);
        }
    }

    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_AnchoredPosition, m_Pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        // Offsets are the corners' distances from the anchors: derived from the size, the position and the pivot.
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); m_SizeDelta -= d; }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); m_SizeDelta += d; }
        }
        /// <summary>The rectangle in its own space, against a parent the size of the screen when it has none.</summary>
        public Rect rect
        {
            get
            {
                Vector2 ps = parentT is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Vector2.Scale(m_AnchorMax - m_AnchorMin, ps) + m_SizeDelta;
                return new Rect(-size.x * m_Pivot.x, -size.y * m_Pivot.y, size.x, size.y);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    /// <summary>The host's side of the stand-in engine: frames, the scene's objects and the prefab holder.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static GameObject prefabHolder;

        /// <summary>Keeps a prefab out of the scene, as an asset is: under a holder that never runs, so it gets no messages,
        /// Find* skips it, and Instantiate gives an active copy while its own activeSelf stays true.</summary>
        public static void MakePrefab(GameObject go)
        {
            if (!prefabHolder) prefabHolder = new GameObject("Prefabs") { isPrefabHolder = true };
            go.transform.SetParent(prefabHolder.transform, false);
        }

        internal static bool IsPrefab(GameObject g) => g.transform.root.gameObject.isPrefabHolder;
        internal static IEnumerable<GameObject> SceneObjects(bool includeInactive) =>
            all.Where(g => !g.isPrefabHolder && !IsPrefab(g) && (includeInactive || g.activeInHierarchy)).ToList();

        public static void Run(float seconds, float dt = 0.02f)
        {
            for (int i = 0, n = Mathf.Max(1, Mathf.CeilToInt(seconds / dt - 1e-4f)); i < n; i++) Step(dt);
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            // Each frame sends only Start, Update and LateUpdate; FixedUpdate and Unity's other
            // frame messages are never sent.
            List<Behaviour> live = all.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).OfType<Behaviour>().ToList();
            foreach (Behaviour b in live)
                if (b && b.enabled && b.gameObject.activeInHierarchy && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in live) if (Running(b)) Send(b, "Update");
            foreach (Coroutine c in coroutines.ToList())
                if (!c.done && !c.endOfFrame && (c.waitFor == null || c.waitFor.done) && Time.time >= c.resumeAt) Advance(c);
            foreach (Behaviour b in live) if (Running(b)) Send(b, "LateUpdate");
            foreach (Coroutine c in coroutines.ToList()) if (!c.done && c.endOfFrame) { c.endOfFrame = false; Advance(c); }
            coroutines.RemoveAll(c => c.done);
            foreach (var (obj, at) in pendingDestroy.ToList())
                if (at <= Time.time) { pendingDestroy.Remove((obj, at)); DestroyNow(obj); }
        }

        static bool Running(Behaviour b) => b && b.started && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Advance(Coroutine c)
        {
            c.waitFor = null;
            while (c.stack.Count > 0)
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.resumeAt = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: c.endOfFrame = true; return;
                    case Coroutine other: c.waitFor = other; return;
                    default: c.resumeAt = Time.time + 1e-6f; return;
                }
            }
            c.done = true;
        }

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (was == now) return;
            foreach (GameObject x in Switched(g).ToList())
                foreach (Behaviour b in x.comps.OfType<Behaviour>().ToList())
                {
                    if (now) Wake(b);
                    else if (b.awoken && b.enabled) Send(b, "OnDisable");
                }
        }

        // The object itself and the descendants whose own activeSelf lets the change reach them.
        static IEnumerable<GameObject> Switched(GameObject g) =>
            new[] { g }.Concat(g.tr.children.Where(c => c.gameObject.activeSelf).SelectMany(c => Switched(c.gameObject)));

        internal static void SwapTransform(GameObject g, Transform fresh)
        {
            Transform old = g.tr;
            fresh.go = g;
            fresh.localPosition = old.localPosition; fresh.localRotation = old.localRotation; fresh.localScale = old.localScale;
            fresh.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = fresh;
            foreach (Transform child in old.children) { child.parentT = fresh; fresh.children.Add(child); }
            g.comps[g.comps.IndexOf(old)] = fresh;
            g.tr = fresh;
            old.destroyed = true;
        }

        /// <summary>
        /// A Transform passed in reaches the last branch and is only flagged destroyed, while Unity
        /// refuses to destroy a Transform component and logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                // Every OnDestroy in the tree runs while its siblings are still valid, then all of it goes.
                List<GameObject> tree = g.Tree(true).ToList();
                foreach (GameObject x in tree)
                    foreach (Component c in x.comps.ToList()) Farewell(c, x.activeInHierarchy);
                foreach (GameObject x in tree)
                {
                    foreach (Component c in x.comps) c.destroyed = true;
                    x.destroyed = true;
                    all.Remove(x);
                }
                g.tr.parentT?.children.Remove(g.tr);
            }
            else if (obj is Component c && !(c is Transform))
            {
                Farewell(c, c.gameObject.activeInHierarchy);
                c.go.comps.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void Farewell(Component c, bool wasActive)
        {
            if (!(c is Behaviour b) || !b.awoken) return;
            if (wasActive && b.enabled) Send(b, "OnDisable");
            Send(b, "OnDestroy");
        }

        // Instantiate: copies the tree, then the serialized fields, pointing references inside the tree at the copies.
        internal static T Clone<T>(T original, Transform parent, Vector3 pos, Quaternion rot, bool world) where T : Object
        {
            GameObject srcRoot = original is GameObject sg ? sg : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(srcRoot, map);
            root.name = srcRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in map.ToList())
                if (kv.Key is Component c) CopyFields(c, kv.Value, c.GetType(), map, 0);
            root.tr.SetParent(parent, false);
            if (world) root.tr.SetPositionAndRotation(pos, rot);
            else { root.tr.localPosition = pos; root.tr.localRotation = rot; }
            if (root.activeInHierarchy)
                foreach (GameObject x in root.Tree(false).ToList())
                    foreach (Component c in x.comps.ToList()) if (x.activeInHierarchy && c) Wake(c);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.tr.GetType()) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (!src.activeSelf) g.SetActive(false);
            map[src] = g;
            map[src.tr] = g.tr;
            foreach (Component c in src.comps.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = g;
                g.comps.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.tr.children)
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.tr.parentT = g.tr;
                g.tr.children.Add(cg.tr);
            }
            return g;
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object c) ? c : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map, depth));
                    return copy;
            }
            Type type = v.GetType();
            if (type.IsValueType || depth > 8 || !type.IsSerializable || type.GetConstructor(Type.EmptyTypes) == null) return v;
            object fresh = Activator.CreateInstance(type);
            CopyFields(v, fresh, type, map, depth + 1);
            return fresh;
        }
    }
}
