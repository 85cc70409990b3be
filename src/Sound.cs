/*
 * Connects portals to the game's sound. SoundLinks gives sound code the portal pairs open to the
 * local dimension and the gain and cutoff for a source. It also forwards each started AudioSource
 * to the Sound Propagation mod when that mod's method can be found. SoundLog is a debug tool: Set
 * patches AudioSource's play methods once, and the postfixes log each sound while the flag is on.
 * Listen is a coroutine that samples the listener's output and hands back a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalGun
{
    // What sound code needs from the portals: the linked pairs open to the local dimension, and how much to muffle a source.
    public static class SoundLinks
    {
        /// <summary>
        /// Null when the other mod is absent or its method did not fit, which makes Started a
        /// no-op.
        /// </summary>
        private static Action<AudioSource> _started;
        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried on each call.
        /// </summary>
        private static bool _looked;

        // four vectors per portal (position, normal, partner's position, partner's normal); returns the number of portals
        public static int Get(List<Vector3> into)
        {
            // Cleared first so the caller can reuse one list; afterwards into.Count is four times
            // the return value.
            into.Clear();
            var count = 0;
            var local = Dimensions.OfLocal;
            var portals = PortalManager.All;
            for (var i = 0; i < portals.Count; i++)
            {
                var portal = portals[i];
                // Each portal that passes adds its own entry, so a pair whose two ends both pass
                // appears twice, once from each side.
                if (portal == null || !portal.IsLinked || !portal.OpenTo(local)) continue;
                into.Add(portal.Pose.Position);
                into.Add(portal.Pose.Normal);
                into.Add(portal.Partner.Pose.Position);
                into.Add(portal.Partner.Pose.Normal);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the gain and sets the low-pass cutoff. A source DimensionSound marks as other
        /// gets the dimension's values; any other source gets gain 1 and a 22000 Hz cutoff, above
        /// the range of human hearing.
        /// </summary>
        public static float Muffle(GameObject source, out float cutoffHz)
        {
            if (DimensionSound.IsOther(source))
            {
                cutoffHz = DimensionSound.CutoffHz;
                return DimensionSound.Gain;
            }
            cutoffHz = 22000f;
            return 1f;
        }

        // passed on to the Sound Propagation mod when it is installed, looked up once
        internal static void Started(AudioSource source)
        {
            if (!_looked)
            {
                _looked = true;
                try
                {
                    // Type.GetType returns null when the assembly is not loaded, and ?. then
                    // leaves method null; CreateDelegate throws if the method is not static with a
                    // matching signature, and the catch below handles that.
                    var method = Type.GetType("SoundPropagation.Sounds, SoundPropagation")?.GetMethod("Started", new[] { typeof(AudioSource) });
                    if (method != null) _started = (Action<AudioSource>)Delegate.CreateDelegate(typeof(Action<AudioSource>), method);
                }
                catch (Exception e) { Plugin.Log.LogDebug($"Sound Propagation not linked: {e.Message}"); }
            }
            _started?.Invoke(source);
        }
    }

    // Debug command: logs every sound that starts, and measures what the listener hears.
    internal static class SoundLog
    {
        private static bool _on;
        private static bool _patched;

        internal static string Set(string arg)
        {
            // Any other argument only reports the current state.
            if (arg != "on" && arg != "off") return $"sound-log is {(_on ? "on" : "off")} (sound-log on|off)";
            _on = arg == "on";
            // Patching happens once; turning the log off leaves the postfixes in place, and they
            // return early while _on is false.
            if (_on && !_patched)
            {
                var harmony = new Harmony("teltedor.straftat.portalgun.soundlog");
                var afterPlay = new HarmonyMethod(typeof(SoundLog), nameof(AfterPlay));
                harmony.Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), new Type[0]), postfix: afterPlay);
                harmony.Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayDelayed), new[] { typeof(float) }), postfix: afterPlay);
                harmony.Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(SoundLog), nameof(AfterPlayOneShot)));
                _patched = true;
            }
            return $"ok sound-log {arg} (lines start 'Sound:')";
        }

        /// <summary>
        /// Harmony passes the patched AudioSource as __instance; the clip is read from the source
        /// because Play takes none.
        /// </summary>
        private static void AfterPlay(AudioSource __instance)
        {
            if (_on && __instance != null) Log(__instance, __instance.clip, 1f, "play");
        }

        private static void AfterPlayOneShot(AudioSource __instance, AudioClip clip, float volumeScale)
        {
            if (_on && __instance != null) Log(__instance, clip, volumeScale, "one-shot");
        }

        private static void Log(AudioSource src, AudioClip clip, float scale, string how)
        {
            var transform = src.transform;
            var path = transform.root == transform ? transform.name : transform.root.name + "/…/" + transform.name;
            var where = "";
            var listener = Listener();
            // With no active listener, a 3D source gets no location text.
            if (listener != null && src.spatialBlend > 0f)
            {
                var offset = transform.position - listener.transform.position;
                // Dot product of the listener's right axis and the unit direction to the source,
                // ranging from -1 to 1: a source 5 m straight to the right gives 1 and "right",
                // and one straight ahead gives 0 and "centre".
                var pan = Vector3.Dot(listener.transform.right, offset.normalized);
                var side = pan > 0.25f ? "right" : pan < -0.25f ? "left" : "centre";
                where = string.Format(" {0:0.0} m from the listener, {1} ({2:+0.00;-0.00})", offset.magnitude, side, pan);
            }
            else if (src.spatialBlend <= 0f)
            {
                where = " 2D (both ears)";
            }
            var clipName = clip != null ? clip.name : "no clip";
            Plugin.Log.LogInfo(string.Format("Sound: '{0}' {1} on '{2}' at {3:F1}{4}, volume {5:0.00}{6}, 3D {7:0.00}",
                clipName, how, path, transform.position, where, src.volume * scale, src.mute ? " MUTED" : "", src.spatialBlend));
        }

        /// <summary>
        /// Searches the scene on every call and takes the first listener that is active and
        /// enabled.
        /// </summary>
        private static AudioListener Listener() => Object.FindObjectsOfType<AudioListener>().FirstOrDefault(l => l.isActiveAndEnabled);

        // samples the output level of both channels every 0.1 s for the given time, then reports the summary
        internal static IEnumerator Listen(float seconds, Action<string> done)
        {
            var buffer = new float[1024];
            double peakL = 0, peakR = 0, sumL = 0, sumR = 0, loudest = 0;
            var loudestAt = 0f;
            var start = Time.unscaledTime;
            var n = 0;
            // Uses unscaled time and real-time waits, so sampling keeps pace while the game's time
            // scale is changed or paused.
            while (Time.unscaledTime - start < seconds)
            {
                // The buffer is shared, so the left RMS is computed before reading the right
                // channel overwrites it.
                var left = Rms(buffer, 0);
                var right = Rms(buffer, 1);
                peakL = Math.Max(peakL, left);
                peakR = Math.Max(peakR, right);
                sumL += left;
                sumR += right;
                n++;
                if (left + right > loudest)
                {
                    loudest = left + right;
                    loudestAt = Time.unscaledTime - start;
                }
                Plugin.Log.LogInfo(string.Format("Listen: +{0:0.0} s L {1:0.0000} R {2:0.0000}", Time.unscaledTime - start, left, right));
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // The means are guarded because a non-positive duration ends the loop before any
            // sample is taken.
            done(string.Format("ok {0} samples over {1:0.#} s: peak L {2:0.0000} R {3:0.0000}, mean L {4:0.0000} R {5:0.0000}, loudest at +{6:0.0} s",
                n, seconds, peakL, peakR, n > 0 ? sumL / n : 0d, n > 0 ? sumR / n : 0d, loudestAt));
        }

        private static double Rms(float[] buffer, int channel)
        {
            // Fills the whole buffer with the most recent output samples of one channel, so the
            // buffer's length sets how many samples are averaged; for example, samples all of ±0.5
            // give an RMS of 0.5.
            AudioListener.GetOutputData(buffer, channel);
            double sum = 0;
            foreach (var sample in buffer) sum += sample * sample;
            return Math.Sqrt(sum / buffer.Length);
        }
    }
}
