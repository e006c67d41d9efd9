// Stand-in for the Unity engine's object model (no engine runs here): objects, game objects, components,
// the transform hierarchy, time, frames and scenes; only the members this project calls. Frames.Step is the
// stand-in's own entry: the start and the tests call it to advance time by one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory, tracking every live Object in a list and keeping
    /// each game object's components and a tree of transforms. The Frames loop advances time by a
    /// fixed 1/60 s per frame and calls lifecycle methods, which it finds by name through
    /// reflection. A behaviour is awoken once, getting Awake and then OnEnable, either when it is
    /// added to an active object or when its object joins an active hierarchy. Start runs before
    /// the behaviour's first Update inside Step. Scene loads end every root object that was not
    /// kept, and they do so at once.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere = 0, Quad = 5 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // An ended object compares equal to null, as the engine's does.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destroy ends the object at once and calls neither OnDisable nor OnDestroy, unlike Unity,
        /// which destroys after the current update and calls both on behaviours.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        /// <summary>
        /// Only components are searched here, so asking for GameObject gives an empty array, unlike
        /// Unity, which returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public static class Resources
    {
        // Every live object, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        private bool active = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string t) => tag == t;

        /// <summary>
        /// Deactivating calls no OnDisable, and reactivating only awakens components not yet
        /// awoken, so OnEnable runs at most once per component in this stub, unlike Unity, which
        /// calls OnDisable and OnEnable on every change.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Frames.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            // UI components need a RectTransform in place of the plain Transform, as the engine gives them.
            if (c is RectTransformUser && !(transform is RectTransform)) Attach(new RectTransform());
            c.gameObject = this;
            components.Add(c);
            if (c is RequiresComponents r) foreach (Type need in r.Needs) if (GetComponent(need) == null) AddComponent(need);
            c.Added();
            if (activeInHierarchy) Frames.Awaken(c);
            return c;
        }

        private void Attach(Transform t)
        {
            Transform old = transform;
            t.gameObject = this;
            if (old != null)
            {
                components[components.IndexOf(old)] = t;
                t.Take(old);
                old.OnDestroyed();
            }
            else components.Add(t);
            transform = t;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in All) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in components.ToArray()) c.OnDestroyed();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            All.Remove(this);
            base.OnDestroyed();
        }
    }

    // Marks components that the engine gives a RectTransform.
    internal interface RectTransformUser { }
    // Marks components that bring others along, as the engine's RequireComponent does.
    internal interface RequiresComponents { Type[] Needs { get; } }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag => gameObject.tag;
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        // Runs once the component is on its object, for stand-in types that set themselves up there.
        internal virtual void Added() { }

        internal override void OnDestroyed()
        {
            if (gameObject != null && !(this is Transform)) gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled is a plain store in this stub and calls neither OnEnable nor OnDisable,
        /// unlike Unity, which calls them when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Steps = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal int ReadyAt;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Steps.Push(routine);
            // Runs at once up to its first yield, as the engine does.
            if (Frames.Advance(co)) Frames.Coroutines.Add(co);
            return co;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal void Take(Transform old)
        {
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentTransform = this;
        }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScl;
                for (Transform p = parentTransform; p != null; p = p.parentTransform) s = Vector3.Scale(s, p.localScl);
                return s;
            }
        }

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (gameObject.activeInHierarchy) Frames.Wake(gameObject);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in at.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRot * Vector3.Scale(localScl, p);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - localPosition);
            return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = localRot * Vector3.Scale(localScl, v);
            return parentTransform == null ? inParent : parentTransform.TransformVector(inParent);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    // The stand-in's player loop: lifecycle methods are private and found by name, as the engine does.
    public static class Frames
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedTime;

        internal static void Call(object target, string method, params object[] args)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (candidate.Name == method && candidate.GetParameters().Length == args.Length) { m = candidate; break; }
                methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + type.Name + "." + method + ": " + e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour) || !awoken.Add(c)) return;
            Call(c, "Awake");
            if (!c.destroyed && ((MonoBehaviour)c).enabled) Call(c, "OnEnable");
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Awaken(c);
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        /// <summary>
        /// Advances time by one frame: Start before a behaviour's first update, the fixed steps that fall
        /// due (0.02 s each), Update, coroutines, then LateUpdate, on enabled behaviours of active objects.
        /// </summary>
        public static void Step()
        {
            const float deltaTime = 1f / 60f;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Running())
                if (started.Add(b)) Call(b, "Start");
            float now = Time.time;
            while (fixedTime + Time.fixedDeltaTime <= now + 1e-5f)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.time = fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Running()) Call(b, "FixedUpdate");
            }
            Time.time = now;
            Time.deltaTime = deltaTime;
            foreach (MonoBehaviour b in Running()) Call(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) { Coroutines.Remove(co); continue; }
                if (co.ReadyAt <= Time.frameCount && !Advance(co)) Coroutines.Remove(co);
            }
            foreach (MonoBehaviour b in Running()) Call(b, "LateUpdate");
        }

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        if (c is MonoBehaviour b && b.enabled && awoken.Contains(b)) list.Add(b);
            return list;
        }

        // Runs a coroutine to its next yield; a nested IEnumerator runs inside it, any other value waits a frame.
        internal static bool Advance(Coroutine co)
        {
            while (co.Steps.Count > 0)
            {
                IEnumerator top = co.Steps.Peek();
                if (!top.MoveNext()) { co.Steps.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.Steps.Push(nested); continue; }
                // Every yielded value that is not an IEnumerator, WaitForSeconds included, resumes
                // the next frame in this stub, unlike Unity, which waits the given time for
                // WaitForSeconds.
                co.ReadyAt = Time.frameCount + 1;
                return true;
            }
            return false;
        }
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        // An unknown name gives -1, as the engine's does.
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // Ends every object that DontDestroyOnLoad did not keep, then raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            // This stub ends objects and raises sceneLoaded at once and creates none of the
            // scene's objects, unlike Unity, which completes LoadScene in the next frame with the
            // scene's own objects loaded.
            foreach (GameObject go in GameObject.All.ToArray())
                if (go != null && go.transform.parent == null && !go.kept) Object.Destroy(go);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly System.Collections.Generic.List<UnityAction> listeners = new System.Collections.Generic.List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}
