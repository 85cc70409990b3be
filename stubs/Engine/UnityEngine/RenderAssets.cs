// Stand-in for UnityEngine's AssetBundle: no bundle format is read here, so a load fails the way Unity's does for a missing or unreadable file.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) Debug.LogError($"Unable to open archive file: {path}");
            else Debug.LogError($"Unable to read header from archive file: {path}");
            return null;
        }

        public Object LoadAsset(string name) => _assets.TryGetValue(name.ToLowerInvariant(), out Object o) ? o : null;
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;
    }
}
