// Stand-in for Unity's scene management: scenes by name and build index, single-mode loads (immediate or
// asynchronous) that tear down the old scene's objects and run the new scene's builder, and the scene events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>Scene handle type, convertible to and from int like the engine's.</summary>
    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int _value;
        private SceneHandle(int value) { _value = value; }
        public static implicit operator int(SceneHandle h) => h._value;
        public static explicit operator SceneHandle(int value) => new SceneHandle(value);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a._value == b._value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a._value != b._value;
        public bool Equals(SceneHandle other) => _value == other._value;
        public override bool Equals(object o) => o is SceneHandle h && Equals(h);
        public override int GetHashCode() => _value;
        public override string ToString() => _value.ToString();
    }

    public struct Scene
    {
        private readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public SceneHandle handle => (SceneHandle)_handle;
        private SceneManager.Data D => SceneManager.Get(_handle);
        public string name => D?.Name;
        public string path => D == null ? null : SceneUtility.PathOf(D.Name);
        public int buildIndex => D == null ? -1 : SceneManager.BuildScenes.IndexOf(D.Name);
        public bool isLoaded => D != null && D.Loaded;
        public bool IsValid() => D != null;
        internal List<GameObject> Roots() { int h = _handle; return GameObject.all.Where(g => g && g.transform.parent == null && g.sceneHandle == h).ToList(); }
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public int Handle; public string Name; public bool Loaded; }

        /// <summary>Stand-in only: scene names in build order (the build index is the position).</summary>
        public static readonly List<string> BuildScenes = new List<string>();
        /// <summary>Stand-in only: creates a scene's objects; objects made while it runs belong to that scene.</summary>
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();
        /// <summary>Stand-in only: unscaled seconds an asynchronous load takes on this machine before its scene activates.</summary>
        public static float LoadSeconds;

        internal const int DontDestroyHandle = -1;
        private static readonly Dictionary<int, Data> _scenes = new Dictionary<int, Data> { { DontDestroyHandle, new Data { Handle = DontDestroyHandle, Name = "DontDestroyOnLoad", Loaded = true } } };
        private static readonly List<(string Name, AsyncOperation Op, float Ready)> _pending = new List<(string, AsyncOperation, float)>();
        private static int _nextHandle = 1, _active, _building;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static Data Get(int handle) => _scenes.TryGetValue(handle, out var d) ? d : null;
        internal static int CreationHandle => _building != 0 ? _building : _active;

        public static Scene GetActiveScene() => new Scene(_active);

        /// <summary>
        /// Both overloads ignore the mode and load at once as a single-mode load, while Unity can
        /// load additively and finishes a LoadScene call in the next frame, not during the call.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => Load(name);
        public static void LoadScene(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(BuildScenes[buildIndex]);

        /// <summary>The load finishes in a later frame, once the operation's scene activation is allowed.</summary>
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The mode is ignored here as well, so the scene always replaces the active one when
            // Progress takes it up.
            var op = new AsyncOperation();
            _pending.Add((name, op, Time.unscaledTime + LoadSeconds));
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(BuildScenes[buildIndex], mode);

        internal static void Progress()
        {
            var ready = _pending.FirstOrDefault(p => p.Op.allowSceneActivation && Time.unscaledTime >= p.Ready);
            if (ready.Op == null) return;
            _pending.Remove(ready);
            Load(ready.Name);
            ready.Op.Complete();
        }

        private static void Load(string name)
        {
            // An unknown name throws here, whereas Unity logs an error for a scene that is not in
            // the build settings.
            if (!Builders.ContainsKey(name) && !BuildScenes.Contains(name)) throw new ArgumentException("Scene '" + name + "' is not in the build");
            var old = new Scene(_active);
            if (_active != 0)
            {
                foreach (var go in old.Roots()) Engine.DestroyNow(go);
                _scenes[_active].Loaded = false;
                int gone = _active;
                _active = 0;
                sceneUnloaded?.Invoke(old);
                _scenes.Remove(gone);
            }
            var data = new Data { Handle = _nextHandle++, Name = name };
            _scenes[data.Handle] = data;
            _building = data.Handle;
            try
            {
                if (Builders.TryGetValue(name, out var build)) build(new Scene(data.Handle));
            }
            finally { _building = 0; }
            data.Loaded = true;
            _active = data.Handle;
            var scene = new Scene(data.Handle);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, scene);
        }
    }

    public static class SceneUtility
    {
        /// <summary>
        /// Every path is built in one fixed folder here, while Unity gives the scene asset's real
        /// project path.
        /// </summary>
        internal static string PathOf(string name) => "Assets/Scenes/" + name + ".unity";
        public static string GetScenePathByBuildIndex(int buildIndex)
            => buildIndex >= 0 && buildIndex < SceneManager.BuildScenes.Count ? PathOf(SceneManager.BuildScenes[buildIndex]) : "";
    }
}
