// Stand-in for Unity's object model, not the real engine; it holds only what this project calls:
// objects that compare equal to null once destroyed, game objects with components (AddComponent
// runs Awake and OnEnable), a transform hierarchy with real maths, Instantiate that copies the
// serialized fields of a whole hierarchy, and a frame loop that the host drives (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    /// <summary>
    /// The constructor ignores its type, and nothing here reads this attribute. Unity instead adds
    /// the required component to the game object when the component carrying this attribute is
    /// added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;
        public HideFlags hideFlags;

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && Destroyed);
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.Destroyed, bn = ReferenceEquals(b, null) || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static void Destroy(Object o) { if (o != null) EngineLoop.QueueDestroy(o); }
        /// <summary>
        /// The delay t is ignored, so the object is queued for the end of the current frame just
        /// like Destroy(o). Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (o != null) EngineLoop.DestroyNow(o); }
        /// <summary>
        /// allowAssets is ignored, so the object is always destroyed at once. Unity refuses to
        /// destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => DestroyImmediate(o);
        /// <summary>
        /// The body is empty, so the object gets no special treatment here. Unity keeps such an
        /// object alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, Tuple.Create(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, Tuple.Create(position, rotation));

        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.AllComponents().OfType<T>().Where(c => c is Component k && k.gameObject.activeInHierarchy).ToArray();

        internal Object CloneShallowForAsset() { var o = (Object)MemberwiseClone(); o.Destroyed = false; typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, ++_nextId); return o; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public partial class GameObject : Object
    {
        internal void SetActiveSilently(bool v) { _active = v; }
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddInternal(typeof(Transform)); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            bool now = activeInHierarchy;
            if (was != now) EngineLoop.ActivationChanged(this, now);
        }

        internal Component AddInternal(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.Go = this;
            Components.Add(c);
            EngineLoop.Register(c);
            return c;
        }

        public Component AddComponent(Type t)
        {
            Component c = AddInternal(t);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T && c);
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => t.IsInstanceOfType(c) && c);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => Components.Where(c => c is T && c).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(transform, includeInactive, result); }
        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.Components) if (c is T x && c) list.Add(x);
            foreach (Transform ch in t.Children.ToArray()) Collect(ch, inactive, list);
        }
        /// <summary>
        /// includeInactive is ignored, so components on inactive game objects up the chain are also
        /// returned. With false, Unity skips them. GetComponentsInParent below behaves the same
        /// way.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject Go;
        public GameObject gameObject => Go;
        public Transform transform => Go != null ? Go.transform : null;
        public override string name { get { return Go != null ? Go.name : base.name; } set { if (Go != null) Go.name = value; else base.name = value; } }
        public string tag { get { return Go.tag; } set { Go.tag = value; } }
        public T GetComponent<T>() => Go.GetComponent<T>();
        public Component GetComponent(Type t) => Go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => Go.TryGetComponent(out c);
        public T[] GetComponents<T>() => Go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => Go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => Go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Go != null && Go.activeInHierarchy && Awoken) { if (value) EngineLoop.Send(this, "OnEnable"); else EngineLoop.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => _enabled && Go != null && Go.activeInHierarchy;
        internal bool Awoken, Started;
        internal void SetEnabledSilently(bool v) { _enabled = v; }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            EngineLoop.Send(o, "Awake");
            EngineLoop.Send(o, "OnEnable");
            return o;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These clocks change only when EngineLoop.Frame adds its dt to them. realtimeSinceStartup
        /// also follows game time rather than the wall clock, unlike Unity.
        /// </summary>
        public static float time;
        public static float deltaTime = 1f / 60f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 1f / 60f;
        public static int frameCount;
        public static float realtimeSinceStartup;
    }

    public static class Debug
    {
        /// <summary>
        /// Each of the three writes plain text to the console with no level and no stack trace.
        /// Unity sends them to its log as info, warning or error entries.
        /// </summary>
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.WriteLine(m);
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string here. In Unity it comes from the project's player settings.
        /// </summary>
        public static string version = "0.221.4";
        /// <summary>
        /// This is always true here. In the Unity editor it is false outside play mode.
        /// </summary>
        public static bool isPlaying = true;
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed 1 gives the same sequence on every run. Unity seeds its generator
        /// differently at each start unless the code sets a seed.
        /// </summary>
        private static readonly System.Random R = new System.Random(1);
        public static float value => (float)R.NextDouble();
        /// <summary>
        /// value lies in [0, 1), so max itself is never returned. For example, Range(2f, 4f) gives
        /// 2 up to just under 4. Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : R.Next(min, max);
    }

    /// <summary>The frame loop of the stand-in: the host calls Frame for every frame of game time.</summary>
    public static class EngineLoop
    {
        private static readonly List<Component> Live = new List<Component>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<Component> AllComponents() => Live.Where(c => c).ToArray();
        internal static void Register(Component c) => Live.Add(c);

        internal static MethodInfo Find(Type t, string message)
        {
            MethodInfo m;
            if (Messages.TryGetValue((t, message), out m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(t, message)] = m;
            return m;
        }

        /// <summary>Calls a message method (Awake, Update, ...) when the object has it; an exception is logged like Unity does, the loop goes on.</summary>
        public static void Send(object o, string message)
        {
            MethodInfo m = Find(o.GetType(), message);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            var b = c as Behaviour;
            if (b == null) return;
            if (!b.Awoken) { b.Awoken = true; Send(b, "Awake"); }
            if (b.enabled && c.gameObject.activeInHierarchy && !c.Destroyed) Send(b, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.gameObject != go && !t.gameObject.activeSelf) continue;
                foreach (Component c in t.gameObject.Components.ToArray())
                {
                    var b = c as Behaviour;
                    if (b == null || c.Destroyed) continue;
                    if (active) Wake(c);
                    else if (b.enabled && b.Awoken) Send(b, "OnDisable");
                }
            }
        }

        internal static void QueueDestroy(Object o) { if (!PendingDestroy.Contains(o)) PendingDestroy.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            var go = o as GameObject;
            if (go != null)
            {
                foreach (Transform ch in go.transform.Children.ToArray()) DestroyNow(ch.gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go.Components.ToArray().Reverse())
                {
                    var b = c as Behaviour;
                    if (b != null && active && b.enabled && b.Awoken) Send(b, "OnDisable");
                    if (b != null && b.Awoken) Send(b, "OnDestroy");
                    c.Destroyed = true;
                }
                go.transform.SetParent(null);
                go.Destroyed = true;
                return;
            }
            var comp = o as Component;
            if (comp != null)
            {
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                var b = comp as Behaviour;
                if (b != null && comp.gameObject.activeInHierarchy && b.enabled && b.Awoken) Send(b, "OnDisable");
                if (b != null && b.Awoken) Send(b, "OnDestroy");
                comp.Destroyed = true;
                comp.gameObject.Components.Remove(comp);
                return;
            }
            if (o is ScriptableObject) Send(o, "OnDestroy");
            o.Destroyed = true;
        }

        /// <summary>Destroys what Destroy queued (Unity does it at the end of the frame).</summary>
        public static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
            Live.RemoveAll(c => c.Destroyed);
        }

        /// <summary>One frame: the clock advances by dt, then Start, Update and LateUpdate of every live behaviour run, then what was destroyed goes.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Behaviour[] all = Live.OfType<Behaviour>().ToArray();
            foreach (Behaviour b in all)
                if (!b.Destroyed && b.isActiveAndEnabled && !b.Started) { b.Started = true; Send(b, "Start"); }
            foreach (Behaviour b in all)
                if (!b.Destroyed && b.isActiveAndEnabled) Send(b, "Update");
            foreach (Animator a in all.OfType<Animator>())
                if (!a.Destroyed) a.Advance(dt);
            foreach (Behaviour b in all)
                if (!b.Destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate");
            FlushDestroyed();
        }
    }

    /// <summary>Instantiate: copies a hierarchy with the serialized fields of each component
    /// (public or [SerializeField], not [NonSerialized]); references into the copied hierarchy
    /// point at the copies, [Serializable] plain classes are copied by value.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> at)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var comp = original as Component;
            GameObject srcGo = original as GameObject ?? comp?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneShallowForAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Build(srcGo.transform, map);
            foreach (var kv in map.ToArray())
            {
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map);
            }
            root.name = srcGo.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (at != null) { root.transform.position = at.Item1; root.transform.rotation = at.Item2; }
            if (root.activeInHierarchy)
                foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
                    foreach (Component c in t.gameObject.Components.ToArray()) EngineLoop.Wake(c);
            return comp != null ? map[comp] : root;
        }

        private static GameObject Build(Transform src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.gameObject.name);
            go.SetActiveSilently(src.gameObject.activeSelf);
            go.layer = src.gameObject.layer;
            go.tag = src.gameObject.tag;
            map[src.gameObject] = go;
            map[src] = go.transform;
            go.transform.localPosition = src.localPosition;
            go.transform.localRotation = src.localRotation;
            go.transform.localScale = src.localScale;
            foreach (Component c in src.gameObject.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                Component n = go.AddInternal(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).SetEnabledSilently(b.enabled);
                map[c] = n;
            }
            foreach (Transform ch in src.Children)
            {
                GameObject cg = Build(ch, map);
                cg.transform.SetParentSilently(go.transform);
            }
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return !typeof(Delegate).IsAssignableFrom(f.FieldType);
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (v is Object o) { Object m; return map.TryGetValue(o, out m) ? m : o; }
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object x in list) n.Add(CopyValue(x, map));
                return n;
            }
            if (t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>() != null)
            {
                object n = Activator.CreateInstance(t, true);
                for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f)) f.SetValue(n, CopyValue(f.GetValue(v), map));
                return n;
            }
            return v;
        }
    }
}
