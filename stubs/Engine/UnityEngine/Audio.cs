// Stand-in for UnityEngine's audio: clips hold samples, sources play by the clock, the listener mixes them each frame through OnAudioFilterRead (nothing heard).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public static class AudioSettings
    {
        /// <summary>
        /// The rate is fixed at 48000 and is read-only here; Unity reports the rate of the audio
        /// output.
        /// </summary>
        public static int outputSampleRate { get; } = 48000;
        // The audio clock follows the frame clock, so a run at a fixed step hears (and records) the same every time.
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored, so the samples are always held in memory. This stub also
        /// has no overloads that take a PCM reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = frequency, _data = new float[Math.Max(0, lengthSamples) * Math.Max(1, channels)] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (n > 0) Array.Copy(data, 0, _data, start, n);
            return true;
        }
        internal float Sample(int frame, int channel) => _data[frame * channels + Math.Min(channel, channels - 1)];
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> All = new List<AudioSource>();
        sealed class Voice { public AudioClip Clip; public double Start; public float Scale; public bool Main; }
        readonly List<Voice> _voices = new List<Voice>();
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        double? _pausedAt;
        internal float[] Last = new float[0];

        public AudioSource() { All.Add(this); }
        internal override void Destroyed() { base.Destroyed(); All.Remove(this); }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        /// <summary>
        /// This property has no setter, so it is always false and a clip never repeats; Unity's
        /// AudioSource lets loop be set.
        /// </summary>
        public bool loop { get; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; }
        public bool ignoreListenerVolume { get; }
        /// <summary>
        /// The mixer group is stored, but the mix in AudioListener.Update never routes sound
        /// through it.
        /// </summary>
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        double Now => _pausedAt ?? AudioSettings.dspTime;
        bool Alive(Voice v, double now) => v.Clip != null && (v.Main && loop || (now - v.Start) * pitch < v.Clip.length);
        public bool isPlaying { get { double now = Now; _voices.RemoveAll(v => !Alive(v, now)); return _pausedAt == null && _voices.Count > 0; } }

        private void OnEnable() { if (playOnAwake && clip != null) Play(); }
        private void OnDisable() => Stop();

        public void Play() => Begin(0f);
        public void PlayDelayed(float delay) => Begin(delay);
        void Begin(float delay)
        {
            if (clip == null) return;
            _voices.RemoveAll(v => v.Main);
            _pausedAt = null;
            _voices.Add(new Voice { Clip = clip, Start = AudioSettings.dspTime + Math.Max(0f, delay), Scale = 1f, Main = true });
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _voices.Add(new Voice { Clip = clip, Start = AudioSettings.dspTime, Scale = volumeScale });
        }
        public void Stop() { _voices.Clear(); _pausedAt = null; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.spatialBlend = 1f; s.volume = volume;
            s.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (_curves.TryGetValue(type, out AnimationCurve c) && c != null) return c;
            return type == AudioSourceCurveType.CustomRolloff ? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)) : AnimationCurve.Constant(0f, 1f, type == AudioSourceCurveType.ReverbZoneMix ? 1f : 0f);
        }

        // The source's stereo samples for `frames` output frames starting at clock time `from`.
        internal bool Render(float[] into, int frames, double from, int rate)
        {
            if (_pausedAt != null || _voices.Count == 0) return false;
            bool any = false;
            foreach (Voice v in _voices.ToArray())
            {
                AudioClip c = v.Clip;
                if (c == null || c.samples == 0) continue;
                for (int i = 0; i < frames; i++)
                {
                    double at = (from + (double)i / rate - v.Start) * pitch;
                    if (at < 0) continue;
                    long f = (long)(at * c.frequency);
                    if (v.Main && loop) f %= c.samples; else if (f >= c.samples) break;
                    into[2 * i] += c.Sample((int)f, 0) * v.Scale;
                    into[2 * i + 1] += c.Sample((int)f, 1) * v.Scale;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// The gain here is only a distance falloff blended by spatialBlend. Unlike Unity, this
        /// stub applies no stereo panning, no doppler (dopplerLevel is unused) and no spread.
        /// </summary>
        internal float Gain(Vector3 ears)
        {
            float d = (transform.position - ears).magnitude, fall;
            switch (rolloffMode)
            {
                case AudioRolloffMode.Linear: fall = Mathf.Clamp01(1f - (d - minDistance) / Mathf.Max(1e-4f, maxDistance - minDistance)); break;
                case AudioRolloffMode.Custom: fall = Mathf.Clamp01(GetCustomCurve(AudioSourceCurveType.CustomRolloff).Evaluate(d / Mathf.Max(1e-4f, maxDistance))); break;
                default: fall = Mathf.Clamp01(minDistance / Mathf.Max(Mathf.Max(minDistance, Mathf.Min(d, maxDistance)), 1e-4f)); break;
            }
            return volume * Mathf.Lerp(1f, fall, Mathf.Clamp01(spatialBlend));
        }
    }

    public class AudioListener : Behaviour
    {
        static readonly List<AudioListener> all = new List<AudioListener>();
        static float[] _out = new float[0];
        static double _mixedTo = -1;
        /// <summary>
        /// Unity lets AudioListener.volume and pause be set, and likewise a source's
        /// ignoreListenerPause and ignoreListenerVolume. Here all four are read-only, so volume
        /// stays 1 and the other three stay false.
        /// </summary>
        public static float volume { get; } = 1f;
        public static bool pause { get; }

        public AudioListener() { all.Add(this); }
        internal override void Destroyed() { base.Destroyed(); all.Remove(this); }

        // The newest samples of one channel of the last mix (oldest first), as Unity's GetOutputData gives.
        public static void GetOutputData(float[] samples, int channel) => Tail(_out, samples, channel);
        internal static void Tail(float[] stereo, float[] samples, int channel)
        {
            int frames = stereo.Length / 2, n = samples.Length;
            for (int i = 0; i < n; i++)
            {
                int f = frames - n + i;
                samples[i] = f >= 0 ? stereo[2 * f + Math.Min(channel, 1)] : 0f;
            }
        }

        // Once a frame the first enabled listener mixes the playing sources up to the audio clock.
        private void Update()
        {
            if (all.FirstOrDefault(l => l != null && l.isActiveAndEnabled) != this) return;
            int rate = AudioSettings.outputSampleRate;
            double now = AudioSettings.dspTime;
            if (_mixedTo < 0 || now - _mixedTo > 1.0) _mixedTo = now - Math.Min(Time.unscaledDeltaTime, 1f);
            int frames = (int)((now - _mixedTo) * rate);
            if (frames <= 0) return;
            var mix = new float[frames * 2];
            Vector3 ears = transform.position;
            foreach (AudioSource s in AudioSource.All.ToArray())
            {
                if (s == null || !s.isActiveAndEnabled) continue;
                var own = new float[frames * 2];
                if (!s.Render(own, frames, _mixedTo, rate)) { s.Last = new float[0]; continue; }
                Filter(s.gameObject, own, 2);
                s.Last = own;
                if (s.mute || pause && !s.ignoreListenerPause) continue;
                float gain = s.Gain(ears) * (s.ignoreListenerVolume ? 1f : volume);
                for (int i = 0; i < own.Length; i++) mix[i] += own[i] * gain;
            }
            Filter(gameObject, mix, 2);
            _out = mix;
            _mixedTo += (double)frames / rate;
        }

        static readonly Dictionary<Type, MethodInfo> Filters = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// Here OnAudioFilterRead is called on the main thread during the listener's Update, and
        /// channels is always 2. Unity instead calls it on the audio thread with the output's
        /// channel count.
        /// </summary>
        static void Filter(GameObject go, float[] data, int channels)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            {
                if (b == null || !b.enabled) continue;
                Type t = b.GetType();
                if (!Filters.TryGetValue(t, out MethodInfo m))
                {
                    for (Type k = t; k != null && m == null; k = k.BaseType)
                        m = k.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(float[]), typeof(int) }, null);
                    Filters[t] = m;
                }
                if (m == null) continue;
                try { m.Invoke(b, new object[] { data, channels }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
