// Stand-in for UnityEngine.Audio's mixer group: a type the mod names, nothing heard.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
