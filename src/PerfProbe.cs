/*
 * Measures frame times, the mod's own tick costs and each camera's CPU render time, all against
 * one shared stopwatch, into static tables that Restart empties to begin a new window. Callers
 * time their ticks with Now and report them through AddTick; camera time comes from global cull
 * and post-render hooks; Frame, run once a frame, records each frame's length and, while logging,
 * writes a summary line and restarts the window every second. Command dispatches the subcommands,
 * and any text it does not recognise reads the current report. "vanilla" removes every patch owned
 * by this mod's Harmony id and disables each PortalRuntime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // The "perf" debug command: frame times, the mod's own ticks and every
    // camera's render time, read on demand or logged once a second, plus a
    // census of the scene's objects and a way to take the mod's patches out.
    internal static class PerfProbe
    {
        /// <summary>
        /// The owner id that OursPatched looks for in each method's patch info and that "vanilla"
        /// passes to UnpatchAll.
        /// </summary>
        private const string HarmonyId = "teltedor.straftat.portalgun";

        /// <summary>
        /// The frame in which Restart ran; its own delta is not recorded, since most of that frame
        /// passed before the window opened.
        /// </summary>
        private static int _startFrame;
        private static float _startTime;
        private static bool _hooked;
        private static bool _logging;
        private static float _nextLog;
        private static float _nextCensus;
        private static int _lastGcs;

        /// <summary>
        /// Started once and never reset, so only differences of Now mean anything; Report turns
        /// them into milliseconds with 1000 / Stopwatch.Frequency.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Summed stopwatch ticks per tick name over the window; TickWorst holds the longest single
        /// call for the same names.
        /// </summary>
        private static readonly Dictionary<string, long> TickTicks = new Dictionary<string, long>();
        /// <summary>
        /// Keyed by camera name, so cameras that share a name are added together; CameraStart is
        /// keyed by the Camera itself and only holds a cull stamp until that camera's post-render.
        /// </summary>
        private static readonly Dictionary<string, long> CameraTicks = new Dictionary<string, long>();
        private static readonly Dictionary<string, int> CameraRenders = new Dictionary<string, int>();
        private static readonly Dictionary<Camera, long> CameraStart = new Dictionary<Camera, long>();
        private static readonly List<float> Frames = new List<float>();
        private static readonly Dictionary<string, long> TickWorst = new Dictionary<string, long>();
        private static readonly Dictionary<string, int> LastCensus = new Dictionary<string, int>();

        /// <summary>
        /// Set only by Restart; "stop" and "log off" clear it, and the camera hooks and Frame
        /// record nothing while it is false.
        /// </summary>
        public static bool On { get; private set; }

        public static long Now { get { return Clock.ElapsedTicks; } }

        // One call of a named mod tick took this many stopwatch ticks.
        public static void AddTick(string name, long ticks)
        {
            // TryGetValue leaves total at 0 for a name not seen yet, so the first call simply
            // stores its ticks.
            long total;
            TickTicks.TryGetValue(name, out total);
            TickTicks[name] = total + ticks;
            long worst;
            if (!TickWorst.TryGetValue(name, out worst) || ticks > worst) TickWorst[name] = ticks;
        }

        // Run once a frame.
        public static void Frame()
        {
            // Frame lengths in milliseconds, unscaled so time scale does not distort them: a delta
            // of 0.0167 s is stored as 16.7.
            if (On && Time.frameCount > _startFrame) Frames.Add(Time.unscaledDeltaTime * 1000f);
            if (!_logging || Time.unscaledTime < _nextLog) return;
            _nextLog = Time.unscaledTime + 1f;
            // The difference from _lastGcs gives the gen-0 collections since the previous line;
            // the heap figure is whole megabytes by integer division.
            int gcs = GC.CollectionCount(0);
            Plugin.Log.LogInfo("PerfLog " + SceneSummary() + " GC " + (gcs - _lastGcs) + " in 1 s, heap "
                + (GC.GetTotalMemory(false) / 1048576L) + " MB; " + Report());
            _lastGcs = gcs;
            // Restarting after each line makes every PerfLog line cover about one second rather
            // than the whole run.
            Restart();
            // "log on" sets _nextCensus to 0, so the first logged second also takes a census;
            // later ones come at least 5 s apart.
            if (Time.unscaledTime >= _nextCensus)
            {
                _nextCensus = Time.unscaledTime + 5f;
                Plugin.Log.LogInfo("PerfLog census " + Census());
            }
        }

        private static void Restart()
        {
            // Hook subscribes only once; the handlers stay subscribed afterwards and rely on On to
            // stay idle.
            Hook();
            TickTicks.Clear();
            TickWorst.Clear();
            CameraTicks.Clear();
            CameraRenders.Clear();
            // Dropping open cull stamps keeps a camera that was mid-render at restart from adding
            // time from before the window.
            CameraStart.Clear();
            Frames.Clear();
            _startFrame = Time.frameCount;
            _startTime = Time.unscaledTime;
            On = true;
        }

        public static string Command(string arg)
        {
            // A null argument counts as empty; anything that matches no case, plain "perf"
            // included, falls through to the report.
            switch ((arg ?? "").Trim())
            {
                case "start":
                    Restart();
                    return "ok perf: measuring (perf to read, perf stop to end)";
                case "stop":
                    On = _logging = false;
                    return "ok perf: off";
                case "log on":
                    Restart();
                    _logging = true;
                    _nextLog = Time.unscaledTime + 1f;
                    // Clearing the baseline makes the next census report itself as the first
                    // instead of listing differences from an older run.
                    _nextCensus = 0f;
                    LastCensus.Clear();
                    _lastGcs = GC.CollectionCount(0);
                    return "ok perf log: a PerfLog line every second in LogOutput.log (perf log off to end)";
                case "log off":
                    On = _logging = false;
                    return "ok perf log: off";
                case "objects":
                    return "ok " + Objects();
                case "vanilla":
                    int before = OursPatched();
                    // UnpatchAll with an owner id removes only patches registered under that id;
                    // the two counts show how many patched methods carried them before and after.
                    new Harmony(HarmonyId).UnpatchAll(HarmonyId);
                    int after = OursPatched();
                    // FindObjectsOfTypeAll also finds runners on inactive objects.
                    foreach (PortalRuntime runner in Resources.FindObjectsOfTypeAll<PortalRuntime>())
                        runner.enabled = false;
                    return "ok perf vanilla: Portal Gun's patches removed (" + before + " methods carried them, "
                        + after + " still do) and its runner stopped, until restart";
            }
            if (!On) return "error: perf start first";
            return "ok " + Report();
        }

        private static string Ms(double value)
        {
            return value.ToString("0.00");
        }

        private static string Report()
        {
            int count = Frames.Count;
            if (count == 0) return "perf: no frames yet";
            // Percentiles by index into the sorted copy: with 100 frames the median is sorted[50]
            // and the 95% value sorted[95]; with 10 frames (int)(9.5) is 9, so the 95% value
            // equals the worst.
            List<float> sorted = Frames.OrderBy(f => f).ToList();
            float mean = Frames.Average();
            float median = sorted[count / 2];
            float high = sorted[Mathf.Min(count - 1, (int)(count * 0.95f))];
            float worst = sorted[count - 1];
            double msPerTick = 1000d / Stopwatch.Frequency;
            var text = new StringBuilder();
            text.Append(string.Format("perf over {0} frames ({1:0.0} s): frame mean {2} ms ({3:0} fps), ",
                    count, Time.unscaledTime - _startTime, Ms(mean), 1000f / mean)
                + string.Format("median {0}, 95% {1}, worst {2}; vSync {3}, target fps {4}, ",
                    Ms(median), Ms(high), Ms(worst), QualitySettings.vSyncCount, Application.targetFrameRate)
                + string.Format("screen {0}x{1}. ", Screen.width, Screen.height));
            // Total ticks of all named ticks divided by the recorded frames gives the mod's
            // average cost per frame.
            double modMs = TickTicks.Values.Sum() * msPerTick / count;
            text.Append("Mod ticks " + Ms(modMs) + " ms/frame (name mean/worst call):");
            // Only the eight names with the largest totals are listed.
            foreach (KeyValuePair<string, long> tick in TickTicks.OrderByDescending(e => e.Value).Take(8))
                text.Append(string.Format(" {0} {1:0.000}/{2:0.00}", tick.Key,
                    tick.Value * msPerTick / count, TickWorst[tick.Key] * msPerTick));
            text.Append(". Camera renders (CPU ms/frame, renders/frame):");
            foreach (KeyValuePair<string, long> camera in CameraTicks.OrderByDescending(e => e.Value))
                text.Append(string.Format(" {0} {1} x{2:0.##}", camera.Key,
                    Ms(camera.Value * msPerTick / count), (float)CameraRenders[camera.Key] / count));
            return text.ToString();
        }

        private static string SceneSummary()
        {
            string scene = SceneManager.GetActiveScene().name;
            return string.Format("[{0}, {1}, {2} in the Pale, door {3}, ",
                    scene, Dimensions.OfLocal, Dimensions.InPale.Count, PortalManager.AnyDoor ? "open" : "none")
                + string.Format("{0} portal(s), mode {1}]",
                    PortalManager.All.Count, DimensionEffects.Needed ? "needed" : "idle");
        }

        private static int LastCensusCount(string type)
        {
            int count;
            LastCensus.TryGetValue(type, out count);
            return count;
        }

        // Counts of every component type, what is active, the loaded assets,
        // and the types whose count changed since the last census.
        private static string Census()
        {
            var now = new Dictionary<string, int>();
            // The true argument includes components on inactive objects; the null check skips ones
            // already destroyed.
            foreach (Component component in UnityEngine.Object.FindObjectsOfType<Component>(true))
            {
                if (component == null) continue;
                string type = component.GetType().Name;
                int count;
                now.TryGetValue(type, out count);
                now[type] = count + 1;
            }
            int lights = 0, particles = 0, sounds = 0, seen = 0;
            // Without the inactive flag these lookups see only active objects, so they count what
            // is really running.
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
                if (light.enabled) lights++;
            foreach (ParticleSystem system in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                if (system.isPlaying) particles++;
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                if (source.isPlaying) sounds++;
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                if (renderer.enabled && renderer.isVisible) seen++;
            var text = new StringBuilder();
            text.Append(string.Format("{0} components; active: {1} lights, {2} particle systems playing, {3} sounds playing, ",
                    now.Values.Sum(), lights, particles, sounds)
                + string.Format("{0} renderers seen by a camera, {1} cameras; assets: {2} render textures, ",
                    seen, Camera.allCamerasCount, Resources.FindObjectsOfTypeAll<RenderTexture>().Length)
                + string.Format("{0} materials, {1} meshes, ",
                    Resources.FindObjectsOfTypeAll<Material>().Length, Resources.FindObjectsOfTypeAll<Mesh>().Length)
                + string.Format("{0} textures. Changed:", Resources.FindObjectsOfTypeAll<Texture2D>().Length));
            int changes = 0;
            // Types present last time but absent now are added with a count of 0, so their
            // disappearance shows as a drop; entries are then sorted by the size of the change.
            IEnumerable<KeyValuePair<string, int>> gone = LastCensus
                .Where(e => !now.ContainsKey(e.Key))
                .Select(e => new KeyValuePair<string, int>(e.Key, 0));
            foreach (KeyValuePair<string, int> entry in now.Concat(gone).OrderByDescending(e => Math.Abs(e.Value - LastCensusCount(e.Key))))
            {
                int before = LastCensusCount(entry.Key);
                if (before == entry.Value) continue;
                // With no earlier census there is nothing to compare, so no changes are listed and
                // the line is marked as the first census.
                if (LastCensus.Count == 0) break;
                text.Append(" " + entry.Key + " " + before + "->" + entry.Value);
                changes++;
                // At most 15 changes are listed, the largest first, then an ellipsis.
                if (changes >= 15)
                {
                    text.Append(" ...");
                    break;
                }
            }
            if (LastCensus.Count == 0) text.Append(" (first census)");
            else if (changes == 0) text.Append(" nothing");
            // The baseline is replaced with a copy of this census, not merged, so vanished types
            // also drop out of it.
            LastCensus.Clear();
            foreach (KeyValuePair<string, int> entry in now) LastCensus[entry.Key] = entry.Value;
            return text.ToString();
        }

        // How many patched methods carry a patch of this mod.
        private static int OursPatched()
        {
            // GetPatchInfo can return null, which the null-conditional turns into false rather
            // than an exception.
            return Harmony.GetAllPatchedMethods().Count(method =>
                Harmony.GetPatchInfo(method)?.Owners.Contains(HarmonyId) ?? false);
        }

        private static string Objects()
        {
            Component[] components = UnityEngine.Object.FindObjectsOfType<Component>(true);
            // The twelve commonest component types by count, inactive objects included.
            IEnumerable<IGrouping<string, Component>> commonest = components
                .GroupBy(c => c.GetType().Name)
                .OrderByDescending(g => g.Count())
                .Take(12);
            var text = new StringBuilder();
            text.Append(string.Format("objects: {0} game objects, {1} components, ",
                    UnityEngine.Object.FindObjectsOfType<GameObject>(true).Length, components.Length)
                + string.Format("{0} cameras on, {1} render textures, ",
                    Camera.allCamerasCount, Resources.FindObjectsOfTypeAll<RenderTexture>().Length)
                + string.Format("{0} materials, {1} meshes;",
                    Resources.FindObjectsOfTypeAll<Material>().Length, Resources.FindObjectsOfTypeAll<Mesh>().Length));
            foreach (IGrouping<string, Component> group in commonest)
                text.Append(" " + group.Key + " " + group.Count());
            text.Append("; cameras:");
            // Camera.allCameras lists only enabled cameras, matching allCamerasCount above.
            foreach (Camera camera in Camera.allCameras) text.Append(" " + camera.name);
            return text.ToString();
        }

        // Camera timing: from the camera's cull to the end of its render.
        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Render time is measured from a camera's cull to the end of its render, so it covers
            // culling and drawing on the CPU.
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
        }

        private static void BeforeCamera(Camera cam)
        {
            // A new cull overwrites any stamp left unpaired for the same camera.
            if (On && cam != null) CameraStart[cam] = Now;
        }

        private static void AfterCamera(Camera cam)
        {
            long start;
            if (!On || cam == null || !CameraStart.TryGetValue(cam, out start)) return;
            // Removing the stamp means a post-render without a fresh cull is not timed a second
            // time.
            CameraStart.Remove(cam);
            string name = cam.name;
            long ticks;
            CameraTicks.TryGetValue(name, out ticks);
            CameraTicks[name] = ticks + (Now - start);
            int renders;
            CameraRenders.TryGetValue(name, out renders);
            CameraRenders[name] = renders + 1;
        }
    }
}
