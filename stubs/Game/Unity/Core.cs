// Stand-in for the Unity engine subset the plug-in and the game stand-ins call: objects, hierarchy, components,
// behaviours with their messages and coroutines, time, input and the frame loop that drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        internal bool destroyed;
        private string _name;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) => Engine.DeferDestroy(o);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // Unlike Unity, which warns and keeps nothing when given a child object, this marks
            // the root of the passed object's hierarchy to be kept.
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyHandle;
        }

        /// <summary>
        /// The sort mode is ignored here: results always come in the order their GameObjects were
        /// created, while Unity sorts by instance ID when FindObjectsSortMode.InstanceID is asked
        /// for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode = FindObjectsSortMode.None) where T : Object
            => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => FindAll(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T));
        public static Object FindFirstObjectByType(Type type) => FindAll(type, false).FirstOrDefault();

        private static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.all.ToList())
            {
                if (!go || !(includeInactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components)
                    if (c && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.CreationHandle;
            all.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => this && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool wasActive = activeInHierarchy;
            _active = value;
            if (wasActive == activeInHierarchy) return;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true))
                if (value) { if (b.gameObject.activeInHierarchy) b.Activate(); }
                else if (b.enabled) Engine.Send(b, "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.behaviours.Add(b);
                if (activeInHierarchy) b.Activate();
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children.ToList()) Collect(child, includeInactive, list);
        }
        /// <summary>
        /// includeInactive is ignored here: every ancestor is searched whether active or not,
        /// whereas Unity's default skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            var world = position;
            _parent?.children.Remove(this);
            _parent = value;
            value?.children.Add(this);
            if (value != null) gameObject.sceneHandle = value.root.gameObject.sceneHandle;
            if (worldPositionStays) position = world;
        }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent == null ? gameObject.scene.Roots().IndexOf(gameObject) : _parent.children.IndexOf(this);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        /// <summary>
        /// World position here is only the sum of local positions up the parent chain; unlike
        /// Unity, parent rotation and scale play no part. Example: parent at (1,0,0) and child
        /// local (0,2,0) give a child world position of (1,2,0).
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }
        /// <summary>
        /// A plain stored value, unlike Unity's: it is not combined with the parent's rotation,
        /// there is no localRotation, and it does not turn child positions.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && gameObject.activeInHierarchy && b.awoken)
                    Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Activate()
        {
            if (!awoken) { awoken = true; Engine.Send(this, "Awake"); }
            if (enabled && this) Engine.Send(this, "OnEnable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => StopCoroutine(coroutines.FirstOrDefault(c => c.Root == routine));
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// A fixed 0.9 until done, where Unity's progress climbs from 0 while loading and only
        /// holds at 0.9 when scene activation is held back.
        /// </summary>
        public float progress => isDone ? 1f : 0.9f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    /// <summary>A running coroutine: a stack of iterators and the instruction the top one waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _waitUntil;
        internal bool done;
        internal IEnumerator Root { get; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; Root = routine; _stack.Push(routine); }

        private bool Waiting()
        {
            switch (_wait)
            {
                case WaitForSeconds _: return Time.time < _waitUntil;
                case Coroutine c: return !c.done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        internal void Step()
        {
            if (done) return;
            if (!_owner || !_owner.gameObject.activeInHierarchy) { done = true; return; }
            if (Waiting()) return;
            _wait = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = current;
                if (current is WaitForSeconds w) _waitUntil = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>Real time: it follows the wall clock whatever speed the frames run at.</summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly List<(KeyCode Key, bool Pressed)> Pending = new List<(KeyCode, bool)>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        /// <summary>Stand-in only: the example presses or releases a key; it takes effect on the next frame.</summary>
        public static void Press(KeyCode key) => Pending.Add((key, true));
        public static void Release(KeyCode key) => Pending.Add((key, false));

        internal static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();
            // One change per key a frame, so a press and its release never fall into the same frame.
            var seen = new HashSet<KeyCode>();
            for (int i = 0; i < Pending.Count; i++)
            {
                var (key, pressed) = Pending[i];
                if (!seen.Add(key)) continue;
                Pending.RemoveAt(i--);
                if (pressed && Held.Add(key)) Down.Add(key);
                else if (!pressed && Held.Remove(key)) Up.Add(key);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }

    /// <summary>Stand-in only: the engine's frame loop. The example calls Step once a frame and Quit at the end.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> _toDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs before Update each frame: the network client dispatches incoming messages here.</summary>
        public static event Action BeforeUpdate;
        /// <summary>Runs the OnGUI passes for the given behaviours (set by the IMGUI stand-in).</summary>
        public static Action<List<MonoBehaviour>> GuiPass;

        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            Input.BeginFrame();
            BeforeUpdate?.Invoke();
            SceneManager.Progress();
            var live = behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (var b in live)
                if (!b.started && b && b.enabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            foreach (var b in behaviours.ToList())
            {
                foreach (var c in b.coroutines.ToList()) c.Step();
                b.coroutines.RemoveAll(c => c.done);
            }
            foreach (var b in live) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "LateUpdate");
            GuiPass?.Invoke(behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy && Find(b.GetType(), "OnGUI") != null).ToList());
            foreach (var o in _toDestroy.ToList()) DestroyNow(o);
            _toDestroy.Clear();
        }

        public static void Quit()
        {
            // Only destroys every GameObject, which sends OnDisable and OnDestroy; unlike Unity's
            // shutdown, no OnApplicationQuit message is sent first.
            foreach (var go in GameObject.all.ToList()) DestroyNow(go);
        }

        internal static void DeferDestroy(Object o) { if (o) _toDestroy.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                GameObject.all.Remove(go);
                return;
            }
            if (o is MonoBehaviour b)
            {
                if (b.enabled && b.gameObject.activeInHierarchy && b.awoken) Send(b, "OnDisable");
                if (b.awoken) Send(b, "OnDestroy");
                b.coroutines.Clear();
                behaviours.Remove(b);
            }
            o.destroyed = true;
            (o as Component)?.gameObject.components.Remove((Component)o);
        }

        internal static MethodInfo Find(Type type, string message)
        {
            if (_messages.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[(type, message)] = m;
        }

        /// <summary>Calls a Unity message on a behaviour; like the engine, an exception is logged and the loop goes on.</summary>
        public static void Send(MonoBehaviour b, string message)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                // Any message method returning IEnumerator starts as a coroutine here, where Unity
                // allows this only for Start and some event messages, not for Awake, Update or
                // LateUpdate.
                if (m.Invoke(b, null) is IEnumerator routine && m.ReturnType == typeof(IEnumerator)) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
