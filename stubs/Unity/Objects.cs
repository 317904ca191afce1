// Stand-in for Unity's object model: objects, game objects, components, transforms, and the player loop that
// sends the MonoBehaviour messages (Awake, Start, Update, LateUpdate, OnDestroy) and runs InvokeRepeating.
// Only what the mods and the example use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int _ids;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal int id = ++_ids;
        string _name;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static GameObject Instantiate(GameObject original) => Copy(original, null, null, null);
        public static GameObject Instantiate(GameObject original, Transform parent) => Copy(original, parent, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Copy(original, null, position, rotation);

        /// <summary>
        /// Unity only marks the object and tears it down at the end of the frame; this stub removes
        /// it at once, so OnDestroy runs inside the call and later code in the same frame already
        /// sees it as gone.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            switch (o)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                    foreach (var c in go.components.ToList()) c.Remove();
                    go.transform.SetParent(null, true);
                    GameObject.All.Remove(go);
                    break;
                // Unity refuses to destroy a Transform and only logs an error; here destroying a
                // transform takes its whole game object with it.
                case Transform t: Destroy(t.gameObject); return;
                case Component c: c.Remove(); c.gameObject.components.Remove(c); break;
            }
            o.destroyed = true;
        }

        /// <summary>
        /// Empty here, since there are no scenes to unload, while Unity keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The sort mode is ignored: results come in the order game objects were made and
        /// components were added, even when Unity would sort by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>Clones a whole hierarchy: references inside it point to the copies, as in Unity.</summary>
        static GameObject Copy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Tree(source, map);
            foreach (var c in map.Values.OfType<Component>().ToList()) Fix(c, map);
            copy.name = source.name + "(Clone)";
            var t = copy.transform;
            t.SetParent(parent, false);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (copy.activeInHierarchy) copy.Wake();
            return copy;
        }

        static GameObject Tree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.components[0] is RectTransform ? new[] { typeof(RectTransform) } : []);
            go.layer = source.layer;
            go.activeSelf = source.activeSelf;
            map[source] = go;
            var t = go.transform;
            map[source.transform] = t;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            foreach (var c in source.components.Skip(1))
            {
                // MemberwiseClone carries every field over, private and NonSerialized ones too,
                // whereas Unity copies only serialized fields and leaves the rest at their initial
                // values.
                var clone = (Component)c.MemberwiseClone();
                clone.id = ++_ids;
                clone.Attach(go);
                map[c] = clone;
            }
            foreach (var child in source.transform.children)
                Tree(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        static void Fix(object target, Dictionary<object, object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string))
                        f.SetValue(target, Value(f.GetValue(target), map));
        }

        /// <summary>Objects of the hierarchy become their copies; arrays, lists and serializable classes are copied.</summary>
        static object Value(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < array.Length; i++) array.SetValue(Value(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Value(item, map));
                    return newList;
            }
            var type = value.GetType();
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                Fix(clone, map);
                return clone;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = [];
        internal readonly List<Component> components = [];
        public int layer;
        public bool activeSelf { get; internal set; } = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            ((Component)Activator.CreateInstance(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform))).Attach(this);
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity also sends OnEnable and OnDisable when the active state changes; this stub sends
        /// neither, only Awake to behaviours that have not had it yet.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (activeInHierarchy) Wake();
        }

        internal void Wake()
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToList()) b.Wake();
            foreach (var child in transform.children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy && c is MonoBehaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        /// <summary>
        /// Inactive game objects are searched too, unlike Unity's default, which only returns
        /// components on active ones.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c) return c;
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        internal virtual void Attach(GameObject go)
        {
            _gameObject = go;
            go.components.Add(this);
        }

        internal virtual void Remove() => destroyed = true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it sends no OnEnable or OnDisable as Unity's property does; the
        /// player loop only reads it each frame.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = [];
        static readonly Dictionary<(Type, string), MethodInfo> Messages = [];
        [NonSerialized] bool _awake;
        [NonSerialized] internal bool started;

        internal void Wake()
        {
            if (_awake || destroyed) return;
            _awake = true;
            Live.Add(this);
            Send("Awake");
        }

        internal override void Remove()
        {
            if (_awake && !destroyed) Send("OnDestroy");
            Live.Remove(this);
            Engine.Invokes.RemoveAll(i => i.Target == this);
            base.Remove();
        }

        /// <summary>Calls a message the way Unity finds it: by name, on the class or any base, public or not.</summary>
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in a message is logged and the frame goes on.
                Debug.LogException(e.InnerException ?? e);
            }
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Invokes.Add(new Engine.Invoke { Target = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also takes slash-separated
        /// paths down through grandchildren.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            var rotation = this.rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var p = parent != null ? parent.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
        }

        public Matrix4x4 localToWorldMatrix =>
            _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Time has no time scale here, so the unscaled time is always the same value as time;
        /// Unity keeps them apart once its timeScale is not one.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static event Action<string> Logged = System.Console.WriteLine;
        public static void Log(object message) => Logged(message?.ToString());
        public static void LogException(Exception e) => Logged("Exception: " + e);
    }

    /// <summary>
    /// The engine's player loop, which the host drives: one call a frame. Not Unity API; it stands for the engine
    /// itself.
    /// </summary>
    public static class Engine
    {
        internal sealed class Invoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Next, Rate;
        }

        internal static readonly List<Invoke> Invokes = [];

        /// <summary>Runs one frame of <paramref name="seconds"/>: Start where due, Update, invokes that are due, LateUpdate.</summary>
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Graphics.Drawn.Clear();
            foreach (var b in Running())
                if (!b.started)
                {
                    b.started = true;
                    b.Send("Start");
                }
            foreach (var b in Running()) b.Send("Update");
            foreach (var i in Invokes.Where(i => i.Next <= Time.time).ToList())
            {
                i.Next = Math.Max(i.Next + i.Rate, Time.time);
                if (i.Target.enabled && i.Target.gameObject.activeInHierarchy) i.Target.Send(i.Method);
            }
            foreach (var b in Running()) b.Send("LateUpdate");
        }

        static IEnumerable<MonoBehaviour> Running() =>
            MonoBehaviour.Live.ToList().Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy);
    }
}
