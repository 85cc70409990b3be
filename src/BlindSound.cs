using System;
using UnityEngine;

namespace PortalGun
{
    // Blind sound: while the local player is blindfolded (or the fold is forced), every sound
    // reaches both ears the same. A MonoFold filter on the active AudioListener folds
    // everything reaching it.
    internal static class BlindSound
    {
        private static AudioListener _listener;
        private static bool _wasBlind;
        public static bool Forced;   // player debug: keep the fold on outside blind mode

        public static bool Active { get { return ModeClient.LocalBlindfolded || Forced; } }

        // The listener can change (spectating), so it is looked for again whenever the
        // current one is gone or disabled.
        public static void Tick()
        {
            bool blind = Active;
            if (blind != _wasBlind)
            {
                _wasBlind = blind;
                Plugin.Log.LogInfo(blind ? "Blind sound: on, every sound reaches both ears equally" : "Blind sound: off, sounds have direction again");
            }
            // Only the target is set here: the filter fades towards it itself.
            // The target is set even when not blind, so an existing fold fades out. The MonoFold
            // component stays on the listener.
            MonoFold.Target = blind ? 1f : 0f;
            if (!blind)
                return;
            if (_listener && _listener.isActiveAndEnabled)
                return;
            _listener = FindListener();
            // There is at least one MonoFold per listener object; a listener that already has one
            // gets no second.
            if (_listener && !_listener.GetComponent<MonoFold>())
                _listener.gameObject.AddComponent<MonoFold>();
        }

        private static AudioListener FindListener()
        {
            // The main camera's listener is preferred; otherwise the first active one found is
            // used.
            Camera cam = Camera.main;
            if (cam)
            {
                AudioListener l = cam.GetComponentInChildren<AudioListener>();
                if (l && l.isActiveAndEnabled)
                    return l;
            }
            foreach (AudioListener l in UnityEngine.Object.FindObjectsOfType<AudioListener>())
                if (l.isActiveAndEnabled)
                    return l;
            return null;
        }

        // The fold, its listener, and both ears' output, which are equal when folded.
        public static string Report()
        {
            double left = Rms(0), right = Rms(1), side = 0;
            // Rms has already used Buffer, so both channels are read again here. L-R is near 0
            // when the sound is fully folded.
            AudioListener.GetOutputData(Buffer, 0);
            float[] other = new float[Buffer.Length];
            AudioListener.GetOutputData(other, 1);
            for (int i = 0; i < Buffer.Length; i++)
                side += (Buffer[i] - other[i]) * (Buffer[i] - other[i]);
            side = Math.Sqrt(side / Buffer.Length);
            int sources = 0;
            foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                if (s.isPlaying && s.outputAudioMixerGroup != null)
                    sources++;
            return "blind " + (Active ? "on" : "off") + " (blindfolded " + ModeClient.LocalBlindfolded + ", forced " + Forced + "), fold " + MonoFold.Applied.ToString("0.00") + ", "
                + "listener " + (_listener ? _listener.name : "none") + ", output rms L " + left.ToString("0.0000") + " R " + right.ToString("0.0000") + " L-R " + side.ToString("0.0000") + ", "
                + "playing sources routed to a mixer " + sources;
        }

        private static double Rms(int channel)
        {
            AudioListener.GetOutputData(Buffer, channel);
            double sum = 0;
            foreach (float x in Buffer)
                sum += x * x;
            return Math.Sqrt(sum / Buffer.Length);
        }

        private static readonly float[] Buffer = new float[1024];
    }

    // Mid/side folding: the side part is scaled down by the fold amount, the mid part is kept.
    internal sealed class MonoFold : MonoBehaviour
    {
        public static volatile float Target;   // written by the game thread (BlindSound), read by the audio thread
        private static float _amount;          // the fold applied at the end of the last buffer, audio thread only

        /// <summary>
        /// This reads the audio thread's value without locking, so it can lag by a buffer.
        /// </summary>
        public static float Applied { get { return _amount; } }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float target = Target;
            float amount = _amount;
            // Mono output, or a fold that is off and staying off, is left untouched.
            if (channels < 2 || (amount == 0f && target == 0f))
                return;
            int frames = data.Length / channels;
            // For example, going from 0 to 1 over 512 frames steps by 1/512, reaching 1 on the
            // last frame.
            float step = frames > 0 ? (target - amount) / frames : 0f;   // a switch fades over one buffer instead of clicking
            int o = 0;
            for (int i = 0; i < frames; i++)
            {
                amount += step;
                float mid = 0;
                for (int c = 0; c < channels; c++)
                    mid += data[o + c];
                mid /= channels;
                // At amount 1 every channel becomes the mid; at amount 0 nothing changes.
                for (int c = 0; c < channels; c++)
                    data[o + c] += (mid - data[o + c]) * amount;
                o += channels;
            }
            // Setting the target exactly stops float steps from drifting across buffers.
            _amount = target;   // the buffer ends at the target
        }
    }
}
