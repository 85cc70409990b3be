/*
 * Muffles the sounds of players who are in a different dimension from the local player, unless the
 * SoundPropagation assembly is loaded. Tick is called repeatedly but scans at most every
 * ScanSeconds. Each scan attaches one Muffler to every GameObject that carries an AudioSource
 * under an other-dimension player and sets its target gain and cutoff. Mufflers not found again
 * are told to return to full volume, and are destroyed once their audio-thread ramp has reached
 * pass-through. Gain and CutoffHz are shared static settings that DebugSet can change and each
 * scan reapplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>Knock the other dimension's sounds down where you are, so a sealed Door
    /// is a wall against sound as well as sight. With Sound Propagation installed, that
    /// mod muffles the other dimension's sounds, so this stands back; otherwise each
    /// AudioSource on an other-dimension player gets a <see cref="Muffler"/>.</summary>
    internal static class DimensionSound
    {
        /// <summary>What fraction of the sound this lets through from the other
        /// dimension.</summary>
        public static float Gain = 0.3f;
        /// <summary>The low-pass cutoff, hertz, on top of the gain.</summary>
        public static float CutoffHz = 800f;
        /// <summary>
        /// Measured in unscaled time, so pausing or slowing game time does not stall the scan.
        /// </summary>
        const float ScanSeconds = 0.2f;

        static float _nextScan;
        /// <summary>
        /// Null until first read; it then caches whether the SoundPropagation type was found, so
        /// the reflection lookup and its log line happen once.
        /// </summary>
        static bool? _soundPropagation;
        /// <summary>
        /// Every Muffler this class added, kept so that ones no longer needed, or whose objects
        /// were destroyed, can be found and released.
        /// </summary>
        static readonly List<Muffler> Mufflers = new List<Muffler>();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren, so no new list is made per player per scan.
        /// </summary>
        static readonly List<AudioSource> Sources = new List<AudioSource>();
        static int _muffled;

        /// <summary>Is this game object a source of a sound the local player can hear,
        /// belonging to a body of the other dimension?</summary>
        public static bool IsOther(GameObject source)
        {
            if (source == null) return false;
            if (!DimensionOf.PlayersDiffer) return false;
            var player = source.transform.root;
            // Only sources under a root with a FirstPersonController count as a player's body.
            if (player.GetComponent<FirstPersonController>() == null) return false;
            int id = ModePlayers.IdOf(player.gameObject);
            // A negative id means the object is not a known player, and the local player is never
            // muffled.
            if (id < 0 || id == ModePlayers.LocalId()) return false;
            return Dimensions.Of(id) != Dimensions.OfLocal;
        }

        static bool SoundPropagationDoesIt
        {
            get
            {
                if (_soundPropagation == null)
                {
                    // Assembly-qualified lookup, which returns null rather than throwing when the
                    // assembly is not loaded.
                    _soundPropagation = Type.GetType("SoundPropagation.Sounds, SoundPropagation") != null;
                    Plugin.Log.LogInfo(_soundPropagation.Value
                        ? "Dimension sound: Sound Propagation muffles the other dimension's sounds"
                        : "Dimension sound: muffling the other dimension's sounds here (no Sound Propagation)");
                }
                return _soundPropagation.Value;
            }
        }

        /// <summary>Keep the mufflers on the other dimension's players' sources, and
        /// release those no longer needed. Scans at most every <see cref="ScanSeconds"/>.</summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanSeconds;
            bool playersDiffer = DimensionOf.PlayersDiffer;
            // While Mufflers remain, the scan goes on even after players stop differing, so those
            // Mufflers get released.
            if (!playersDiffer && Mufflers.Count == 0) return;
            if (SoundPropagationDoesIt && Mufflers.Count == 0) return;
            // Read on the main thread and used by Set to turn CutoffHz into a filter coefficient.
            Muffler.SampleRate = AudioSettings.outputSampleRate;
            for (int i = 0; i < Mufflers.Count; i++)
                if (Mufflers[i] != null) Mufflers[i].Seen = false;
            int muffled = 0;
            if (playersDiffer && !SoundPropagationDoesIt)
            {
                foreach (var player in AliveObjects.Players())
                {
                    if (!IsOther(player.gameObject)) continue;
                    Sources.Clear();
                    player.GetComponentsInChildren(true, Sources);
                    for (int i = 0; i < Sources.Count; i++)
                    {
                        var go = Sources[i].gameObject;
                        var m = go.GetComponent<Muffler>();
                        if (m == null)
                        {
                            m = go.AddComponent<Muffler>();
                            Mufflers.Add(m);
                        }
                        // A GameObject with two AudioSources shares one Muffler, and Seen makes
                        // the second source skip it, so muffled counts objects rather than
                        // sources.
                        if (m.Seen) continue;
                        m.Seen = true;
                        m.Set(Gain, CutoffHz);
                        muffled++;
                    }
                }
            }
            // Runs backwards so RemoveAt does not skip the following entry.
            for (int i = Mufflers.Count - 1; i >= 0; i--)
            {
                var m = Mufflers[i];
                // Unity's null check is true for a destroyed component, so the stale entry is
                // dropped.
                if (m == null) { Mufflers.RemoveAt(i); continue; }
                if (!m.Seen) m.Clear();
                // Destroyed only after the audio thread has ramped back to full volume, so the
                // sound does not jump; until then the entry stays and is checked again next scan.
                if (!m.Seen && m.PassThrough) { UnityEngine.Object.Destroy(m); Mufflers.RemoveAt(i); }
            }
            if (muffled != _muffled)
            {
                _muffled = muffled;
                Plugin.Log.LogInfo($"Dimension sound: {muffled} source object(s) muffled");
            }
        }

        /// <summary>Read back for diagnostics.</summary>
        public static string Describe() =>
            $"gain {Gain:0.##}, cutoff {CutoffHz:0} Hz, " +
            (SoundPropagationDoesIt ? "done by Sound Propagation" : $"{_muffled} source object(s) muffled here");

        /// <summary>Debug: dimension-sound [gain 0..1] [cutoff Hz].</summary>
        public static string DebugSet(string arg)
        {
            // A null or blank argument gives no parts, so nothing changes and the current settings
            // are reported.
            var parts = (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length > 0 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, ic, out float gain))
                Gain = Mathf.Clamp01(gain);
            else if (parts.Length > 0) return "error: dimension-sound [gain 0..1] [cutoff Hz]";
            // If the gain parses but the cutoff does not, the new gain stays set while an error is
            // returned.
            if (parts.Length > 1 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, ic, out float cutoff))
                CutoffHz = Mathf.Clamp(cutoff, 100f, 22000f);
            else if (parts.Length > 1) return "error: dimension-sound [gain 0..1] [cutoff Hz]";
            // Makes the next Tick rescan at once, so the new values reach every Muffler.
            _nextScan = 0f;
            return "ok dimension sound: " + Describe();
        }

        /// <summary>The per-object filter: lowers and low-passes the sounds of the
        /// other-dimension players' AudioSources, ramping the change across each
        /// buffer.</summary>
        internal sealed class Muffler : MonoBehaviour
        {
            public static int SampleRate = 48000;
            public bool Seen;
            /// <summary>
            /// Targets are written by Set and Clear on the main thread and read in
            /// OnAudioFilterRead on the audio thread; a value of 1 for both means no effect.
            /// </summary>
            volatile float _gain = 1f;
            volatile float _alpha = 1f;
            /// <summary>
            /// The values actually applied, kept by the audio callback and ramped toward the
            /// targets.
            /// </summary>
            float _gainNow = 1f;
            float _alphaNow = 1f;
            /// <summary>
            /// Low-pass memory for up to eight channels; any channel beyond that gets the gain
            /// only.
            /// </summary>
            readonly float[] _state = new float[8];

            /// <summary>
            /// True once the target gain, the applied gain and the applied filter are all back at
            /// 1, so removing the component changes nothing audible.
            /// </summary>
            public bool PassThrough =>
                _gain >= 1f && _gainNow >= 1f && _alphaNow >= 1f;

            public void Set(float gain, float cutoffHz)
            {
                _gain = gain;
                // One-pole low-pass coefficient. At 800 Hz and 48000 Hz, 2π·800/48000 ≈ 0.105 and
                // exp(−0.105) ≈ 0.90, so alpha ≈ 0.10. The Max keeps a zero or tiny sample rate
                // out of the division.
                _alpha = 1f - Mathf.Exp(-2f * Mathf.PI * cutoffHz / Mathf.Max(8000, SampleRate));
            }

            public void Clear()
            {
                _gain = 1f;
                _alpha = 1f;
            }

            void OnAudioFilterRead(float[] data, int channels)
            {
                float g = _gain;
                float a = _alpha;
                if (g >= 1f && a >= 1f && _gainNow >= 1f && _alphaNow >= 1f) return;
                int frames = data.Length / Mathf.Max(1, channels);
                if (frames == 0) return;
                // Linear ramp across the buffer: going from gain 1 to 0.3 over 1024 frames steps
                // by −0.7/1024 per frame instead of jumping.
                float dg = (g - _gainNow) / frames;
                float da = (a - _alphaNow) / frames;
                int tracked = Mathf.Min(channels, _state.Length);
                int o = 0;
                for (int f = 0; f < frames; f++)
                {
                    _gainNow += dg;
                    _alphaNow += da;
                    for (int c = 0; c < channels; c++)
                    {
                        if (c >= tracked) { data[o] *= _gainNow; }
                        else
                        {
                            // y += alpha·(x − y), where alpha 1 passes the input unchanged and a
                            // smaller alpha cuts more of the highs.
                            _state[c] += _alphaNow * (data[o] - _state[c]);
                            data[o] = _state[c] * _gainNow;
                        }
                        o++;
                    }
                }
                // Snaps to the exact targets so rounding from the per-frame steps does not build
                // up.
                _gainNow = g;
                _alphaNow = a;
            }
        }
    }
}
