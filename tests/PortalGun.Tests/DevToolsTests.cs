/*
 * Runs debug commands and checks their answers and the files they write, in two ways. OwnStart
 * launches a separate run through Run.dll in a fresh temporary folder, with its own config and
 * command file, and gathers the answer log and everything the run printed. The other tests send
 * commands one at a time to the shared World and read its log and the PortalGunShots folder. A
 * separate start is used where a setting is read only at load, or where a command lasts until
 * restart. The shared World keeps whatever a test leaves behind (weapons, position, recordings),
 * so each test first sets up what it needs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    public class DevToolsTests
    {
        /// <summary>
        /// Folder where the commands put their reports, dumps and recordings; UiDump in ModeTests
        /// reads from the same place.
        /// </summary>
        static string Shots => Path.Combine(World.Folder, "PortalGunShots");

        /// A start of its own (its config read at load, or a command that lasts until restart): the commands' answers
        /// and what it printed.
        static (string[] answers, string log, string folder) OwnStart(string config, string commands, float seconds)
        {
            // The process id plus six hex digits of a new Guid keep repeated or parallel starts
            // out of each other's folders, for example "portalgun-own-4120-3fa2c1".
            string folder = Path.Combine(Path.GetTempPath(), "portalgun-own-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The Debug section that turns DebugCommands on is always written first and the
            // caller's text is appended after it, so a config of "" still gives a file with debug
            // commands on, and a caller adding settings must open its own section header.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Debug]\nDebugCommands = true\n" + config);
            // One command per line; one answer per line is read back from portalgun-cmd.log, so
            // the tests compare the number of commands with the number of answers directly.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "portalgun-cmd.txt"), commands);
            // DOTNET_HOST_PATH names the dotnet host that runs the tests when it is set; otherwise
            // "dotnet" is looked up on the PATH. Both streams are redirected so that the handlers
            // below can capture them.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList quotes each item by itself, so a temp path with spaces stays one
            // argument. The seconds use the invariant culture, so 2.5f goes out as "2.5" and not
            // as "2,5" on a machine that uses a comma as the decimal separator.
            foreach (string arg in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Run.dll"), folder, "--seconds", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(arg);
            var output = new System.Text.StringBuilder();
            using (Process run = Process.Start(start))
            {
                // Output and error lines arrive on separate threads, and StringBuilder is not
                // thread-safe, so both handlers lock the same builder. At the end of each stream
                // Data is null, and an empty line is appended.
                run.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
                run.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
                // Reading has to start right after Process.Start, so that a full pipe cannot hold
                // the child back before it exits.
                run.BeginOutputReadLine();
                run.BeginErrorReadLine();
                // Waits two minutes at most; past that the assertion fails the test.
                Assert.True(run.WaitForExit(120000), "the start did not end");
                // After a timed WaitForExit has returned true, the call without a timeout also
                // waits for the redirected streams to drain, so output holds every line before it
                // is read below.
                run.WaitForExit();
            }
            string answers = Path.Combine(folder, "BepInEx", "portalgun-cmd.log");
            // Split with a limit of 2 keeps anything after the first tab, later tabs included, as
            // the answer. A line with no tab throws IndexOutOfRangeException. With no log file the
            // result is an empty array, so a run that answered nothing fails on the count
            // assertions.
            return (File.Exists(answers) ? File.ReadAllLines(answers).Select(l => l.Split('\t', 2)[1]).ToArray() : new string[0],
                    output.ToString(), folder);
        }

        [Fact]
        public void LocalTransportPatchesTheStartAndNamesThePlayers()
        {
            // PlayerNames gives the two players the names the scene dump must show at the end; 2.5
            // s is the run length passed as --seconds.
            var (answers, log, folder) = OwnStart("[Dev two player]\nLocalTransport = true\nPlayerNames = Anna,Bert\n",
                "local-lobby\nlocal-join\nlocal-ping\nscene-dump\n", 2.5f);
            Assert.Contains("Local two player: starting the server on localhost port 7790", log);
            Assert.Contains("FishySteamworks: server on [::ffff:127.0.0.1]:7790", log);
            // One answer per command line: lobby, join, ping and dump, in that order, which the
            // indices below follow.
            Assert.Equal(4, answers.Length);
            Assert.StartsWith("ok lobby 109775240000000001 players 2", answers[0]);
            Assert.Equal("ok joining lobby 109775240000000001", answers[1]);
            // Only the host's own player is there to ping, so this answer is expected to be an
            // error.
            Assert.StartsWith("error: the host's own player has no round trip", answers[2]);
            // The dump answer ends in " to " followed by the file path; + 4 skips those four
            // characters, so the rest is the path that is read here.
            string dump = File.ReadAllText(answers[3].Substring(answers[3].IndexOf(" to ") + 4));
            Assert.Contains("playerClient = Anna", dump);
            Assert.Contains("playerClient = Bert", dump);
            // Reached only when every assertion has passed, so a failing start leaves its folder
            // in the temp directory.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PerfMeasuresCountsAndVanillaRemovesEveryPatch()
        {
            // The two waits answer too, so nine lines give nine answers: index 2 is the perf taken
            // after half a second of measuring, 5 the object census, 7 the perf asked after perf
            // stop, and 8 the vanilla removal.
            var (answers, log, folder) = OwnStart("", "perf start\nwait 0.5\nperf\nperf log on\nwait 1.3\nperf objects\nperf stop\nperf\nperf vanilla\n", 4f);
            Assert.Equal(9, answers.Length);
            Assert.Matches(@"^ok perf over \d+ frames .* Mod ticks [\d.]+ ms/frame .*Camera renders .*PlayerCamera", answers[2]);
            // With perf log on, the run prints PerfLog lines to its output, so these two checks
            // read the printed log and not the answers.
            Assert.Contains("PerfLog [Arena, Real", log);
            Assert.Matches(@"PerfLog census \d+ components; .* [1-9]\d* materials", log);
            Assert.Matches(@"^ok objects: \d+ game objects, \d+ components, 2 cameras on", answers[5]);
            Assert.Equal("error: perf start first", answers[7]);
            // \d{2,} asks for at least ten methods that carried a patch, and "0 still do" for none
            // keeping one afterwards.
            Assert.Matches(@"^ok perf vanilla: Portal Gun's patches removed \(\d{2,} methods carried them, 0 still do\)", answers[8]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RecordingWritesWavAndFramesAndTheModsSoundIsLoggedAndHeard()
        {
            // The sound log is switched on before the mark, so the mod's sound lines land in the
            // text after from.
            World.Cmd("sound-log on");
            int from = World.Log.Length;
            // The recording runs for 10 s into clip.wav in the shots folder, while the trick-show
            // below makes a sound.
            Assert.Equal("ok recording 10 s to clip.wav", World.Cmd("record-audio 10 clip"));
            World.Cmd("trick-show kill");
            // listen reports the sample count and peaks over 2 s; the pattern asks for a count
            // that is not zero.
            string heard = World.Cmd("listen 2");
            // Ten seconds of frames let the recording run out before its file is read.
            World.Frames(10f);
            World.Cmd("sound-log off");
            Assert.Contains("Sound: 'TrickShotRise' one-shot on 'TrickShotSound'", World.Log.Substring(from));
            Assert.Matches(@"^ok [1-9]\d* samples over 2 s: peak L [\d.]+ R [\d.]+, mean L", heard);
            byte[] wav = File.ReadAllBytes(Path.Combine(Shots, "clip.wav"));
            // These are fields of the standard 44-byte WAV header: the file starts with "RIFF",
            // the 16-bit value at byte 22 is the channel count (2, stereo) and the one at byte 34
            // is the bits per sample (16).
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            // Everything after the 44-byte header is read as 16-bit samples, (length - 44) / 2 of
            // them; one nonzero sample is enough to show the file is not silence.
            Assert.Contains(Enumerable.Range(0, (wav.Length - 44) / 2), i => BitConverter.ToInt16(wav, 44 + i * 2) != 0);

            // With the video option, numbered f*.jpg frames and a times.txt are also written into
            // clip2/.
            Assert.Equal("ok recording 1 s to clip2.wav with frames in clip2/", World.Cmd("record-audio 1 clip2 video"));
            World.Frames(1.5f);
            string[] times = File.ReadAllLines(Path.Combine(Shots, "clip2", "times.txt"));
            // At least ten frames for one second of recording, with one times.txt line per jpg.
            Assert.True(times.Length >= 10);
            Assert.Equal(times.Length, Directory.GetFiles(Path.Combine(Shots, "clip2"), "f*.jpg").Length);
            Assert.True(File.Exists(Path.Combine(Shots, "clip2.wav")));
        }

        [Fact]
        public void PoseAndViewReportsShowThePlayersAndTheHeldWeaponsParts()
        {
            World.Cmd("tp 5 0.1 5");
            Assert.StartsWith("ok gave", World.Cmd("give gun AR15"));

            Assert.Equal("ok self view on, 2 m away at 0 deg", World.Cmd("self-view on 0 2"));
            World.Frames(0.1f);
            GameObject view = World.Find("PortalGun self view");
            Assert.NotNull(view);
            FirstPersonController me = UnityEngine.Object.FindObjectsOfType<FirstPersonController>().First(p => p.IsOwner);
            // The offset is measured from a point 1.4 m above the player's position, so a view 2 m
            // from that point gives a magnitude of 2, checked to two decimal places.
            Vector3 off = view.transform.position - (me.transform.position + Vector3.up * 1.4f);
            Assert.Equal(2f, off.magnitude, 2);
            World.Cmd("self-view off");
            World.Frames(0.1f);
            // Turned off, the view object is gone within a tenth of a second.
            Assert.Null(World.Find("PortalGun self view"));

            // The held weapon is the AR15 clone given above, and the report is written to
            // viewmodel.txt in the shots folder.
            Assert.Equal("ok viewmodel.txt: 2 cameras, holding AR15(Clone)", World.Cmd("viewmodel"));
            Assert.Contains("gripRight pos", File.ReadAllText(Path.Combine(Shots, "viewmodel.txt")));
            Assert.StartsWith("ok ", World.Cmd("parts"));
            Assert.Contains("/AR15(Clone)/", File.ReadAllText(Path.Combine(Shots, "parts.txt")));
            // parts and hand-in write parts.txt and hand-in.txt; the checks look for the held
            // clone's path and the right-hand bone.
            Assert.StartsWith("ok ", World.Cmd("hand-in"));
            Assert.Contains("RightLowerArm/RightHand' at", File.ReadAllText(Path.Combine(Shots, "hand-in.txt")));
        }
    }
}
