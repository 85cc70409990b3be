using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace PortalGun
{
    // Plays the Pale's Drain tick: a short clip synthesized on the spot, in stereo with the right channel
    // starting a little after the left. It goes out through the mixer group the local player's own sounds use.
    internal static class DrainSound
    {
        private static ConfigEntry<float> _volume; // null means can't be played; dropped on the first failure
        private static AudioSource _source;

        private static readonly System.Random Rng = new System.Random();

        private const int Rate = 44100;
        private const float MaxRoughness = 0.6f;
        private const float DropoutChance = 0.28f;
        private const float Edge = 500f;
        private const float Buzzy = 0.55f;
        private const float ClickGain = 0.5f;
        private const float LevelDb = -2.5f;
        private const float TargetRmsDb = -44f;

        /// <summary>
        /// Negative means not yet measured. The first played tick computes it once, and every later
        /// tick reuses it.
        /// </summary>
        private static float _gain = -1f;

        public static void Init(ConfigFile config)
        {
            _volume = config.Bind("Dimensions", "DrainSoundVolume", 0.8f, "How loud the Pale's Drain tick sound is on your screen's edges (0 = off, 1 = full).");
        }

        // ramp: 0 at the start of the ticking, 1 at its full height. lost: how much armor is gone
        // (0..1), which roughens the tick.
        public static void Play(float ramp, float lost)
        {
            // With no bound config entry the tick plays at 0.8.
            var vol = Mathf.Clamp01(_volume != null ? _volume.Value : 0.8f);
            if (vol <= 0f)
            {
                return;
            }
            try
            {
                if (_gain < 0f)
                {
                    _gain = Gain();
                }
                // Clamped inputs bound the clip length: k = 0 gives (0.30 + 0.03) × 44100 = 14553
                // frames, and k = 1 gives 0.58 s, or 25578 frames.
                var stereo = Tick(Mathf.Clamp01(ramp), Mathf.Clamp01(lost), out var frames);
                for (var i = 0; i < stereo.Length; i++)
                {
                    var s = stereo[i] * _gain;
                    // Mathf.Clamp passes NaN through, so a bad sample has to be caught here,
                    // before clamping.
                    if (float.IsNaN(s) || float.IsInfinity(s))
                    {
                        Plugin.Log.LogError("Drain sound: a bad sample; the tick is not played");
                        return;
                    }
                    stereo[i] = Mathf.Clamp(s, -1f, 1f);
                }
                // Each tick gets a fresh clip. The Destroy below frees it half a second after its
                // length, once the one-shot has finished.
                var clip = AudioClip.Create("PaleDrainTick", frames, 2, Rate, false);
                clip.SetData(stereo, 0);
                var source = Source();
                if (source == null)
                {
                    return;
                }
                // PlayOneShot lets ticks overlap on the one source instead of cutting each other
                // off.
                source.PlayOneShot(clip, vol);
                UnityEngine.Object.Destroy(clip, clip.length + 0.5f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Drain sound: could not play: " + e);
                // Any failure clears the entry, so later calls fall back to the 0.8 volume.
                _volume = null;
            }
        }

        // The one AudioSource the tick plays from, mounted on the local player. spatialBlend left at 0 so the
        // tick is not positioned. It plays through the first mixer group one of the player's own sources uses,
        // or through none if there is no such group.
        private static AudioSource Source()
        {
            // Unity's == null also holds once the mounted object has been destroyed along with its
            // player, so a new one is built under the current player.
            if (_source != null)
            {
                return _source;
            }
            var player = GameAccess.LocalPlayer();
            if (player == null)
            {
                return null;
            }
            AudioMixerGroup mixerGroup = null;
            // Inactive children count too, since includeInactive is true.
            foreach (var existing in player.GetComponentsInChildren<AudioSource>(true))
            {
                if (existing.outputAudioMixerGroup != null)
                {
                    mixerGroup = existing.outputAudioMixerGroup;
                    break;
                }
            }
            var mounted = new GameObject("PortalGun DrainSound");
            mounted.transform.SetParent(player.transform, false);
            _source = mounted.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.outputAudioMixerGroup = mixerGroup;
            Plugin.Log.LogInfo("Drain sound: playing through " + (mixerGroup != null ? "the game's mixer group '" + mixerGroup.name + "'" : "no mixer group"));
            return _source;
        }

        // Gain that puts a fully ramped-in clip's RMS, taken over its audible frames only, at TargetRmsDb.
        private static float Gain()
        {
            // The reference is a full-ramp tick with no roughness. Its noise is random, so the
            // measured gain differs slightly from run to run.
            var reference = Tick(1f, 0f, out _);
            var peak = 0f;
            foreach (var s in reference)
            {
                peak = Mathf.Max(peak, Mathf.Abs(s));
            }
            var total = 0d;
            var taken = 0;
            for (var i = 0; i < reference.Length; i += 2)
            {
                // Frames whose louder channel stays within 5% of the peak are left out, so they
                // don't pull the RMS down. These include the right channel's silent lead-in and
                // the tail.
                if (Mathf.Max(Mathf.Abs(reference[i]), Mathf.Abs(reference[i + 1])) <= peak * 0.05f)
                {
                    continue;
                }
                total += reference[i] * reference[i] + reference[i + 1] * reference[i + 1];
                taken += 2;
            }
            // With nothing taken, the RMS counts as 1. -44 dB is an amplitude of 10^(-2.2) ≈
            // 0.0063, so a measured RMS of 0.2 gives a gain of about 0.032.
            var rms = taken > 0 ? (float)Math.Sqrt(total / taken) : 1f;
            return Mathf.Pow(10f, TargetRmsDb / 20f) / Mathf.Max(rms, 1e-6f);
        }

        // One interleaved stereo tick: k lengthens it, lost roughens it.
        private static float[] Tick(float k, float lost, out int frames)
        {
            // Roughness stays within 0..0.6. For example, lost 0.5 gives 0.6 × 0.354 ≈ 0.21.
            var rough = MaxRoughness * Mathf.Pow(lost, 1.5f);
            var secs = 0.30f + 0.25f * k;
            frames = (int)((secs + 0.03f) * Rate);
            var left = Side(0, frames, secs, k, rough);
            var right = Side(1, frames, secs, k, rough);
            // 308 frames is about 7 ms at 44100 Hz. The right side's first 308 frames are silent,
            // and its last 308 rendered frames are never used.
            var delayFrames = 308; // the right channel's delay in frames
            var stereo = new float[frames * 2];
            for (var i = 0; i < frames; i++)
            {
                stereo[i * 2] = left[i];
                stereo[i * 2 + 1] = i >= delayFrames ? right[i - delayFrames] : 0f;
            }
            return stereo;
        }

        private static float[] Side(int side, int n, float secs, float k, float rough)
        {
            var buzz = new float[n];
            var noise = new float[n];
            for (var i = 0; i < n; i++)
            {
                noise[i] = Gaussian();
            }
            // Band-limited noise under the hum, 300 to 1400 Hz.
            var bandNoise = Band(noise, 300f, 1400f);
            var phase = 0d;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                // The hum drops a little in pitch over the second half of the tick; the two sides are slightly detuned.
                var x = t / secs;
                // w stays 0 until halfway and reaches 1 at secs, so the left side ends near 88 Hz
                // and the right near 89.3 Hz.
                var w = Mathf.Clamp01((x - 0.5f) * 2f);
                var f = (100f + 1.5f * side) * (1f - 0.12f * w * w);
                // Phase is accumulated rather than computed from t, so the waveform stays
                // continuous while the pitch changes.
                phase += 2 * Math.PI * f / Rate;
                var tone = (float)(Math.Sin(phase) + 0.35 * Math.Sin(2 * phase) + 0.12 * Math.Sin(3 * phase));
                // The hum squared off, blended in as the armour comes off.
                var square = Sign(Math.Sin(phase)) + Sign(Math.Sin(2 * phase)) / 2f
                    + Sign(Math.Sin(3 * phase)) / 3f + Sign(Math.Sin(5 * phase)) / 5f;
                buzz[i] = tone * (1f - rough) + square * rough * Buzzy + bandNoise[i] * 0.08f * (1f + k);
            }
            // The cutoff runs from 1200 Hz when smooth to 2580 Hz at the top roughness of 0.6.
            buzz = Lowpass(buzz, 1200f + 2_300f * rough);
            for (var i = 0; i < n; i++)
            {
                var s = i / (float)Rate;
                // A faint high whine that grows with roughness.
                buzz[i] += Mathf.Sin(2f * Mathf.PI * (7_800f + 40f * side) * s) * 0.12f * rough * 0.5f;
            }

            // With some armour gone, 400-frame stretches drop out at random.
            if (rough > 0.02f)
            {
                var mask = new float[n];
                for (var start = 0; start < n; start += 400)
                {
                    // Each stretch lasts about 9 ms. At roughness 0.6 it is dropped with chance
                    // 0.28 × 0.6 = 0.168.
                    var v = Rng.NextDouble() > DropoutChance * rough ? 1f : 0f;
                    for (var j = start; j < Mathf.Min(n, start + 400); j++)
                    {
                        mask[j] = v;
                    }
                }
                mask = Lowpass(mask, 120f + Edge * rough);
                for (var i = 0; i < n; i++)
                {
                    // A dropped stretch only falls to 1 − rough of its level, which is 0.4 at
                    // roughness 0.6. The lowpassed mask softens its edges.
                    buzz[i] *= mask[i] * rough + (1f - rough);
                }
            }

            var env = new float[n];
            var click = new float[n];
            // The hard-edged envelope cuts off at 85% of secs, and the click starts on that same
            // frame.
            var clickStart = (int)(secs * 0.85f * Rate);
            for (var i = 0; i < n; i++)
            {
                var s = i / (float)Rate;
                var e = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(s / secs))), 1.5f);
                // A hard-edged envelope that takes over as the armour wears away.
                var hardEnvelope = Mathf.Min(1f, s / 0.02f) * (s < secs * .85f ? 1f : 0f);
                env[i] = e * (1f - rough) + hardEnvelope * rough;
                // A 30-frame click where the hard-edged envelope cuts off.
                if (i >= clickStart && i < clickStart + 30)
                {
                    click[i] = 1f - (i - clickStart) / 30f;
                }
            }
            env = Lowpass(env, 300f);
            click = Lowpass(click, 2_500f);

            // Roughness lowers the level by up to 2.5 dB × 0.6 = 1.5 dB, a factor of about 0.84.
            var peak = (Buzzy + 0.45f * k) * Mathf.Pow(10f, LevelDb * rough / 20f);
            for (var i = 0; i < n; i++)
            {
                var s = i / (float)Rate;
                // A 6 Hz tremolo, deeper at higher k.
                var tremolo = 1f - (0.15f + 0.35f * k) * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 6f * s));
                // Tremolo depth runs from 0.15 at k = 0 to 0.5 at k = 1.
                buzz[i] = (buzz[i] * env[i] * tremolo + click[i] * ClickGain * rough) * peak;
            }
            return buzz;
        }

        private static float Sign(double v)
        {
            return v > 0 ? 1f : v < 0 ? -1f : 0f;
        }

        private static float Gaussian()
        {
            // Box-Muller
            var u = 1.0 - Rng.NextDouble();
            var v = Rng.NextDouble();
            // u is 1 − NextDouble, which lies in (0, 1], so Log never sees 0.
            return (float)(Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * v));
        }

        private static float[] Lowpass(float[] x, float hz)
        {
            // A one-pole filter starting from silence. At 1200 Hz, a = exp(−2π × 1200 / 44100) ≈
            // 0.84.
            var a = Mathf.Exp(-2f * Mathf.PI * hz / Rate);
            var y = new float[x.Length];
            var s = 0f;
            for (var i = 0; i < x.Length; i++)
            {
                s = (1f - a) * x[i] + a * s;
                y[i] = s;
            }
            return y;
        }

        private static float[] Band(float[] x, float lo, float hi)
        {
            var up = Lowpass(x, hi);
            var down = Lowpass(x, lo);
            for (var i = 0; i < up.Length; i++)
            {
                up[i] -= down[i];
            }
            return up;
        }
    }
}
