/*
 * Loads the mod's embedded rail-shot and portal-opening .wav files into AudioClips on first use,
 * and picks which clip plays. The first call to RailShot, Open or FizzleSounds runs Load once,
 * filling the four shot clips and one A/B pair per entry in Openings. Any missing or unreadable
 * file marks the set incomplete, so both getters return null and FizzleSounds reports true. The
 * config entry from Init chooses the opening style and the lobby settings can change it through
 * Choose.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun
{
    // The sounds of a shot's thunder and of a portal opening, read from .wav
    // files embedded in the mod's DLL (Sounds/*.wav) into AudioClips directly.
    // Two of every sound; two opening styles to choose from: the original
    // (a strike, the cracking, the surge) or the crisp one (the strike and the surge).
    internal static class PortalSounds
    {
        private const string Storm = "r18_rail_svwoom";
        private const string Laser = "r17_rail_vwoom";

        private static ConfigEntry<Opening> _opening;

        private static bool _loaded;
        private static bool _complete;
        private static AudioClip _stormA;
        private static AudioClip _stormB;
        private static AudioClip _laserA;
        private static AudioClip _laserB;

        public static void Init(ConfigFile config)
        {
            _opening = config.Bind("Effects", "PortalOpeningSound", Opening.Original,
                "The sound of a Portal opening, for you: Original (a strike, the wall straining and" +
                " cracking, the Vwoom surge) or Crisp (the strike and the Vwoom surge, without the" +
                " cracking). Only changes what you hear, so players may differ. The lobby's Portal" +
                " Settings has it too.");
            // Logs each change of the entry, whether it came from the config file or from Choose.
            _opening.SettingChanged += (sender, args) =>
                Plugin.Log.LogInfo($"Portal opening sound: {_opening.Value}");
        }

        // the Portal Settings have their own say on this one
        internal static Opening ChosenOpening => _opening == null ? Opening.Original : _opening.Value;

        /// <summary>
        /// Before Init this does nothing; otherwise it writes the entry only when the value
        /// actually differs.
        /// </summary>
        internal static void Choose(Opening opening)
        {
            if (_opening != null && _opening.Value != opening)
            {
                _opening.Value = opening;
            }
        }

        // a shot's thunder, the storm's or the laser's: loaded once at the first
        // call; null while any of the mod's sounds is missing
        public static AudioClip RailShot(bool laser, bool isB)
        {
            Load();
            if (!_complete)
            {
                return null;
            }
            return laser ? (isB ? _laserB : _laserA) : (isB ? _stormB : _stormA);
        }

        public static AudioClip Open(bool isB)
        {
            Load();
            if (!_complete)
            {
                return null;
            }
            // The enum's order matches Openings, so Original (0) picks the first name's clips and
            // Crisp (1) the second.
            int opening = (int)ChosenOpening;
            return isB ? _openB[opening] : _openA[opening];
        }

        /// <summary>
        /// True while any clip is missing, which is exactly when RailShot and Open return null.
        /// </summary>
        public static bool FizzleSounds
        {
            get
            {
                Load();
                return !_complete;
            }
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            // Set before loading, so a failed load is not retried on later calls.
            _loaded = true;

            _stormA = Wav(Storm);
            _stormB = Wav("r18_rail_svwoom_b");
            _laserA = Wav(Laser);
            _laserB = Wav("r17_rail_vwoom_b");
            _complete = _stormA != null && _stormB != null && _laserA != null && _laserB != null;

            for (int i = 0; i < Openings.Length; i++)
            {
                _openA[i] = Wav(Openings[i]);
                _openB[i] = Wav(Openings[i] + "_b");
                // Incomplete if any one opening clip is missing, even when every shot clip loaded.
                _complete &= _openA[i] != null && _openB[i] != null;
            }
            if (!_complete)
            {
                Plugin.Log.LogWarning(
                    "Portal sounds: some are missing from the DLL (built without Sounds/); the bundle's" +
                    " play instead");
                return;
            }
            Plugin.Log.LogInfo($"Portal sounds loaded; opening: {ChosenOpening}");
        }

        // a mod .wav, as embedded: PCM 16-bit, any rate, mono or stereo - any
        // other bit depth, or a missing file, returns null
        private static AudioClip Wav(string name)
        {
            byte[] data;
            // Resource names come from the assembly's default namespace plus the Sounds folder,
            // such as PortalGun.Sounds.r19_open_crisp.wav.
            using (Stream stream = typeof(PortalSounds).Assembly
                .GetManifestResourceStream("PortalGun.Sounds." + name + ".wav"))
            {
                if (stream == null)
                {
                    return null;
                }
                data = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                for (int read = 0; read < data.Length;)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }

            // The scan starts past the 12-byte RIFF/WAVE header; these defaults apply if no "fmt "
            // chunk comes before "data".
            int channels = 1, rate = 44100, bits = 16, offset = 12;
            while (offset + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                if (id == "fmt ")
                {
                    // These offsets follow the standard PCM fmt layout: the chunk body starts at
                    // offset+8, so channels sit at +10, sample rate at +12 and bits per sample at
                    // +22.
                    channels = BitConverter.ToInt16(data, offset + 10);
                    rate = BitConverter.ToInt32(data, offset + 12);
                    bits = BitConverter.ToInt16(data, offset + 22);
                }
                else if (id == "data")
                {
                    if (bits != 16)
                    {
                        return null;
                    }
                    // Counts 16-bit samples across all channels, clamped to the bytes actually
                    // present; for example, 1000 data bytes give 500 samples.
                    int count = Mathf.Min(size, data.Length - offset - 8) / 2;
                    float[] samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Dividing by 32768 maps the signed range -32768..32767 onto -1 to just
                        // under 1.
                        samples[i] = BitConverter.ToInt16(data, offset + 8 + i * 2) / 32768f;
                    }
                    // The length is in frames, so 500 stereo samples make a 250-frame clip.
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are word-aligned, so an odd size skips one padding byte; a 9-byte chunk
                // advances 8+9+1 = 18.
                offset += 8 + size + (size & 1);
            }
            return null;
        }

        private static readonly string[] Openings =
        {
            "r18_open_vtgroan",
            "r19_open_crisp",
        };

        /// <summary>
        /// Static initializers run in text order, so Openings already exists when these arrays are
        /// sized.
        /// </summary>
        private static readonly AudioClip[] _openA = new AudioClip[Openings.Length];
        private static readonly AudioClip[] _openB = new AudioClip[Openings.Length];

        internal enum Opening
        {
            Original,
            Crisp,
        }
    }
}
