// Stand-in for UnityEngine.Audio's mixer and groups: named groups and exposed parameters held, nothing heard.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { _parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _parameters.TryGetValue(name, out value);
        public bool ClearFloat(string name) => _parameters.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        AudioMixer _mixer;
        public AudioMixer audioMixer { get => _mixer; set { _mixer?.Groups.Remove(this); _mixer = value; value?.Groups.Add(this); } }
    }
}
