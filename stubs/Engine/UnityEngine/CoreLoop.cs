// Stand-in for Unity's player loop and its small services: frames at a fixed step, coroutines, Time, Application, Screen, Cursor, Debug, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// The frame loop that the start drives: Update, coroutines, LateUpdate and FixedUpdate at a fixed step.
    public static class EngineLoop
    {
        static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        static float _fixedAccumulator;
        static bool _sorted;
        /// Run once a frame before Update (input, networking); parts of the stand-in add themselves here.
        public static event Action EarlyUpdate;
        /// Run after each FixedUpdate pass (physics step).
        public static event Action<float> PhysicsStep;
        /// Run at the end of each frame (drawing stand-ins).
        public static event Action EndOfFrame;

        internal static void Register(Behaviour b) { Behaviours.Add(b); _sorted = false; }
        internal static void Unregister(Behaviour b) => Behaviours.Remove(b);
        internal static void DestroyLater(Object o, float at) { if (!Doomed.Any(d => ReferenceEquals(d.obj, o))) Doomed.Add((o, at)); }

        static MethodInfo Find(Type t, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(t, name)] = m;
            }
        }

        internal static void Invoke(Behaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour mb && name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static Behaviour[] Live()
        {
            if (!_sorted)
            {
                var sorted = Behaviours.Select((b, i) => (b, i)).OrderBy(p => Order(p.b)).ThenBy(p => p.i).Select(p => p.b).ToList();
                Behaviours.Clear();
                Behaviours.AddRange(sorted);
                _sorted = true;
            }
            return Behaviours.ToArray();
        }

        static void Each(string method)
        {
            foreach (var b in Live())
                if (!b._destroyed && b.isActiveAndEnabled && b._started) Invoke(b, method);
        }

        /// Runs one frame of dt seconds.
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            EarlyUpdate?.Invoke();
            foreach (var b in Live())
                if (!b._destroyed && b.isActiveAndEnabled && !b._started) { b._started = true; Invoke(b, "Start"); }
            _fixedAccumulator += dt * Time.timeScale;
            while (_fixedAccumulator >= Time.fixedDeltaTime)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Each("FixedUpdate");
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
                RunCoroutines(Coroutine.Wait.FixedUpdate);
            }
            Each("Update");
            RunCoroutines(Coroutine.Wait.Frame);
            Each("LateUpdate");
            EndOfFrame?.Invoke();
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            foreach (var d in Doomed.ToArray())
                if (d.at <= Time.time) { Doomed.Remove(d); Object.DestroyImmediate(d.obj); }
        }

        static void RunCoroutines(Coroutine.Wait phase)
        {
            foreach (var b in Live())
                if (b is MonoBehaviour mb && !mb._destroyed && mb.isActiveAndEnabled)
                    foreach (var c in mb._coroutines.ToArray())
                        if (!c.Done && c.Ready(phase)) c.Step();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _time;
        float _until = -1f;
        public WaitForSecondsRealtime(float time) { _time = time; }
        // As in Unity, the wait starts when first asked and starts again when the instance is yielded anew.
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + _time;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, FixedUpdate, EndOfFrame }
        internal readonly IEnumerator Routine;
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool Done;
        Wait _wait;
        float _until;
        int _frame;
        Coroutine _inner;
        CustomYieldInstruction _custom;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; Routine = routine; _stack.Push(routine); }

        internal bool Ready(Wait phase)
        {
            if (phase != _wait) return false;
            if (_wait == Wait.Frame && Time.frameCount <= _frame) return false;
            if (Time.time < _until) return false;
            if (_inner != null && !_inner.Done) return false;
            if (_custom != null && _custom.keepWaiting) return false;
            return true;
        }

        internal void Step()
        {
            _inner = null; _custom = null; _until = 0; _wait = Wait.Frame; _frame = Time.frameCount;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: _until = Time.time + w.Seconds; return;
                    case WaitForEndOfFrame _: _wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: _wait = Wait.FixedUpdate; return;
                    case Coroutine c: _inner = c; return;
                    case CustomYieldInstruction cy: if (!cy.keepWaiting) continue; _custom = cy; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    default: return;
                }
            }
            Finish();
        }

        void Finish() { Done = true; _owner?._coroutines.Remove(this); }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the player window actually has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always -1 and without a setter here, unlike Unity, where setting targetFrameRate caps
        /// the frame rate.
        /// </summary>
        public static int targetFrameRate { get; } = -1;
        /// <summary>
        /// Gives LinuxPlayer for any Unix-like system and WindowsPlayer otherwise, so OSXPlayer is
        /// never returned, even on macOS, where Unity reports OSXPlayer.
        /// </summary>
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        /// <summary>
        /// Both paths are settable here and resolved against the process's working directory, while
        /// in Unity they are read-only and fixed by the player.
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.GetFullPath("game/Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.GetFullPath("game/persistent");
        /// <summary>
        /// Nothing in Application raises this event, so its handlers never run in this stub,
        /// whereas Unity raises it when the player quits.
        /// </summary>
        public static event Action quitting;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and read-only, where Unity's Screen reports the actual resolution.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Only stored here, so setting it shows or hides no cursor, as it would in Unity.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// Where Unity's own log lines go (the console and the logger's file); BepInEx's stand-in may add itself.
        public static event Action<string, LogType> Logged;
        static void Write(object m, LogType t)
        {
            var s = m?.ToString() ?? "Null";
            if (Logged != null) Logged(s, t);
            else (t == LogType.Log ? Console.Out : Console.Error).WriteLine($"[Unity {t}] {s}");
        }
        public static void Log(object m) => Write(m, LogType.Log);
        public static void LogWarning(object m) => Write(m, LogType.Warning);
        public static void LogError(object m) => Write(m, LogType.Error);
        public static void LogException(Exception e) => Write(e, LogType.Exception);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// The game's stand-in registers its prefabs and assets here, as a build packs them under Resources/.
        /// A GameObject registered here becomes an asset: out of the scene, not updated, not found by FindObjectsOfType.
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) go.IsAsset = true;
            Assets[path] = asset;
        }

        public static Object Load(string path) => Assets.TryGetValue(path, out var o) && o ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path, Type t) { var o = Load(path); return o != null && t.IsInstanceOfType(o) ? o : null; }
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type t)
        {
            var prefix = path.TrimEnd('/');
            return Assets.Where(kv => kv.Value && t.IsInstanceOfType(kv.Value) && (prefix.Length == 0 || kv.Key.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)))
                .Select(kv => kv.Value).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t)
        {
            var res = new List<Object>();
            foreach (var go in GameObject.Live.ToArray())
            {
                if (t.IsInstanceOfType(go)) res.Add(go);
                foreach (var c in go.Components) if (t.IsInstanceOfType(c)) res.Add(c);
            }
            foreach (var w in Object.Loose.ToArray()) if (w.TryGetTarget(out Object a) && a && t.IsInstanceOfType(a)) res.Add(a);
            return res.ToArray();
        }
    }
}
