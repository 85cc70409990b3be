/*
 * Captures the listener's output in two halves that share the component's fields. Start sizes a
 * stereo float buffer and attaches the component. OnAudioFilterRead fills the buffer from the
 * audio thread until it is full, then raises _done. Update, on the main thread, waits for _done
 * before writing the WAV file and removing the component. StartVideo reuses Start and adds a
 * frame-capturing coroutine that stops on the same _done flag and writes times.txt last, so Update
 * also waits for that file.
 */
using BepInEx;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace PortalGun
{
    // Records what the current AudioListener hears into a 16-bit WAV file, optionally
    // together with the frames on screen at the same time.
    internal sealed class AudioRecord : MonoBehaviour
    {
        private float[] _buffer;
        private int _written;
        private int _channels;
        private int _rate;
        private string _path;
        private volatile bool _done;

        private string _frameDir;          // the video companion: frames plus a timings file
        private int _frame;
        private float _startedAt;
        private float _nextFrame;
        private StringBuilder _times;

        public static string Start(string arg, string shotDir)
        {
            string[] parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float seconds;
            if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                return "error: record-audio <seconds> <name>";

            AudioListener listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            if (listener == null)
                return "error: no AudioListener";

            AudioRecord rec = listener.gameObject.AddComponent<AudioRecord>();
            rec._rate = AudioSettings.outputSampleRate;
            rec._channels = 2;
            // The length is clamped to 0.5–120 s and holds two interleaved samples per frame, so 2
            // s at 48000 Hz gives 192000 floats. Only the first word after the seconds becomes the
            // file name.
            rec._buffer = new float[((int)(Mathf.Clamp(seconds, 0.5f, 120f) * rec._rate)) * 2];
            Directory.CreateDirectory(shotDir);
            rec._path = Path.Combine(shotDir, parts[1] + ".wav");
            Plugin.Log.LogInfo("AudioRecord: recording " + seconds.ToString("0.#") + " s at " + rec._rate + " Hz to " + rec._path);
            return "ok recording " + seconds.ToString("0.#") + " s to " + parts[1] + ".wav";
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_done || _buffer == null)
                return;
            _channels = channels;
            int frames = data.Length / channels;
            // Each frame stores exactly two samples: the first two channels, or channel 0 twice
            // for mono input. The loop stops when no room is left for a full pair, and the even
            // buffer length lets it fill completely.
            for (int i = 0; i < frames && _written + 1 < _buffer.Length; i++)
            {
                _buffer[_written++] = data[i * channels];
                _buffer[_written++] = data[i * channels + (channels > 1 ? 1 : 0)];
            }
            if (_written + 1 >= _buffer.Length)
                _done = true;
        }

        // Sound and screen together: a WAV file (like record-audio's) and the screen's frames
        // as JPEG files at quality 88, up to 20 per second, in a folder of the same name, plus
        // a times.txt with each frame's time in seconds since the start.
        public static string StartVideo(string arg, string shotDir)
        {
            string outcome = Start(arg, shotDir);
            if (!outcome.StartsWith("ok"))
                return outcome;
            // Start returns only a status string, so the new component is found again through the
            // listener.
            AudioRecord rec = UnityEngine.Object.FindObjectOfType<AudioListener>().GetComponent<AudioRecord>();
            string name = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            rec._frameDir = Path.Combine(shotDir, name);
            // An existing folder of the same name is emptied so that frames from an earlier run
            // don't mix in.
            if (Directory.Exists(rec._frameDir))
                Directory.Delete(rec._frameDir, true);
            Directory.CreateDirectory(rec._frameDir);
            rec._times = new StringBuilder();
            rec._startedAt = Time.unscaledTime;
            rec.StartCoroutine(rec.Frames());
            return outcome + " with frames in " + name + "/";
        }

        private IEnumerator Frames()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (!_done)
            {
                // Waiting for the end of the frame lets the capture include the fully rendered
                // screen.
                yield return wait;
                if (Time.unscaledTime < _nextFrame)
                    continue;
                _nextFrame = Time.unscaledTime + 0.05f;   // at most 20 per second
                Texture2D frame = ScreenCapture.CaptureScreenshotAsTexture();
                // Frame files are numbered with five digits from f00001.jpg onward, in the same
                // order as the lines of times.txt.
                File.WriteAllBytes(Path.Combine(_frameDir, "f" + (++_frame).ToString("00000") + ".jpg"), frame.EncodeToJPG(88));
                UnityEngine.Object.Destroy(frame);
                _times.AppendLine((Time.unscaledTime - _startedAt).ToString("0.0000", CultureInfo.InvariantCulture));
            }
            // Written only once the loop has seen _done; the file's existence is what Update waits
            // for.
            File.WriteAllText(Path.Combine(_frameDir, "times.txt"), _times.ToString());
        }

        private void Update()
        {
            if (!_done)
                return;
            // A video waits until its frames have stopped (the coroutine ends after the last write).
            if (_frameDir != null && !File.Exists(Path.Combine(_frameDir, "times.txt")))
                return;
            try
            {
                using (FileStream fs = new FileStream(_path, FileMode.Create))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    // _written counts samples across both channels, at two bytes each. The
                    // header's 36 covers the header bytes before the data. Byte rate is rate × 2
                    // channels × 2 bytes, and block align is 4.
                    int dataBytes = _written * 2;
                    bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dataBytes);
                    bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
                    bw.Write((short)1); bw.Write((short)2);
                    bw.Write(_rate); bw.Write(_rate * 4);
                    bw.Write((short)4); bw.Write((short)16);
                    bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(dataBytes);
                    for (int i = 0; i < _written; i++)
                        bw.Write((short)(Mathf.Clamp(_buffer[i], -1f, 1f) * 32767f));
                }
                Plugin.Log.LogInfo("AudioRecord: wrote " + _path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AudioRecord: could not write: " + e);
            }
            // The component is removed even when writing failed, so a recording ends exactly once.
            UnityEngine.Object.Destroy(this);
        }
    }
}
