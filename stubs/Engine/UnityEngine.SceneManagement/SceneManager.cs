// Stand-in for UnityEngine.SceneManagement: scenes as named sets of root objects; a scene's content comes from a builder the start registers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int Handle;
        public string name => SceneManager.NameOf(Handle);
        public int handle => Handle;
        public bool IsValid() => Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = Handle;
            return GameObject.Live.Where(g => !g.IsAsset && g.transform.parent == null && g._scene.Handle == h).ToArray();
        }
        public bool Equals(Scene o) => Handle == o.Handle;
        public override bool Equals(object o) => o is Scene s && s.Handle == Handle;
        public override int GetHashCode() => Handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, string> Names = new Dictionary<int, string> { [1] = "DontDestroyOnLoad", [2] = "Init" };
        static readonly List<string> BuildOrder = new List<string>();
        static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        static Scene _active = new Scene { Handle = 2 };
        static int _next = 3;
        internal static Scene DontDestroyScene => new Scene { Handle = 1 };
        internal static float LoadedAt;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// This stub always reports 1; Unity counts the scenes that are loaded at the time.
        /// </summary>
        public static int sceneCount => 1;

        internal static string NameOf(int h) => Names.TryGetValue(h, out var n) ? n : "";

        /// The start names the scenes a build holds and what each one contains.
        public static void RegisterScene(string name, Action build)
        {
            if (!BuildOrder.Contains(name)) BuildOrder.Add(name);
            Builders[name] = build;
        }

        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// This stub ignores the index and always gives the active scene; Unity looks the index up
        /// in its list of loaded scenes.
        /// </summary>
        public static Scene GetSceneAt(int i) => _active;
        public static bool SetActiveScene(Scene s) { var old = _active; _active = s; activeSceneChanged?.Invoke(old, s); return true; }
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// The mode is only passed on to sceneLoaded, so Additive also destroys the old roots and
        /// replaces the active scene. The builder also runs at once, whereas Unity finishes a load
        /// in a later frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            var old = _active;
            foreach (var g in old.GetRootGameObjects()) Object.DestroyImmediate(g);
            if (old.Handle > 2 || old.Handle == 2) sceneUnloaded?.Invoke(old);
            var s = new Scene { Handle = _next++ };
            Names[s.Handle] = name;
            _active = s;
            LoadedAt = Time.time;
            if (Builders.TryGetValue(name, out var build)) build();
            sceneLoaded?.Invoke(s, mode);
            activeSceneChanged?.Invoke(old, s);
        }
    }
}
