// Stand-in for UnityEngine.Audio's mixer and groups: named groups and exposed parameters held, nothing heard.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
