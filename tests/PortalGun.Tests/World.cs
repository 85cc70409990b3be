using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalGun.Tests
{
    /// One world booted through the start for the whole test run (the mod keeps static state), driven through the
    /// mod's debug file channel as a person drives it.
    public static class World
    {
        static readonly object Gate = new object();
        public static string Folder { get; private set; }
        public static string BepInEx => Path.Combine(Folder, "BepInEx");
        public static string Log => File.ReadAllText(Path.Combine(BepInEx, "LogOutput.log"));

        public static void Boot()
        {
            lock (Gate)
            {
                if (Folder != null) return;
                string folder = Path.Combine(Path.GetTempPath(), "portalgun-tests-" + Environment.ProcessId);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Debug]\nDebugCommands = true\n");
                Start.Boot(folder);
                Folder = Start.Folder;
                Start.Run(0.5f);
            }
        }

        /// Writes one command to the channel and runs frames until its answer is in the log; returns the answer.
        public static string Cmd(string line, float seconds = 30f)
        {
            Boot();
            lock (Gate)
            {
                string logFile = Path.Combine(BepInEx, "portalgun-cmd.log");
                int before = File.Exists(logFile) ? File.ReadAllLines(logFile).Length : 0;
                File.WriteAllText(Path.Combine(BepInEx, "portalgun-cmd.txt"), line + "\n");
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    Start.Run(Start.Step * 3);
                    if (File.Exists(logFile))
                    {
                        string[] lines = File.ReadAllLines(logFile);
                        if (lines.Length > before) return lines[before].Split('\t', 2)[1];
                    }
                    Thread.Sleep(5);
                }
                throw new TimeoutException("no answer to '" + line + "'");
            }
        }

        /// Runs the world on, a tenth of a second at a time, until the condition holds or the game seconds run out.
        public static bool Until(Func<bool> condition, float seconds = 5f)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (condition()) return true;
                Frames(0.1f);
            }
            return condition();
        }

        /// The active object at a hierarchy path ("Root/Child/..."), or null.
        public static UnityEngine.GameObject Find(string path)
        {
            string[] parts = path.Split('/', 2);
            UnityEngine.Transform root = UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>().FirstOrDefault(t => t.parent == null && t.name == parts[0]);
            UnityEngine.Transform found = root == null || parts.Length == 1 ? root : root.Find(parts[1]);
            return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }

        /// Runs the world on for the given game seconds.
        public static void Frames(float seconds)
        {
            Boot();
            lock (Gate) Start.Run(seconds);
        }
    }
}
