// Stand-in for UnityEngine's AssetBundle: no bundle format is read here, so a load fails the way Unity's does for a missing or unreadable file.
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            Debug.LogError("Unable to read header from archive file: (memory)");
            return null;
        }

        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        public bool Contains(string name) => _assets.ContainsKey(name.ToLowerInvariant());
        public Object LoadAsset(string name) => _assets.TryGetValue(name.ToLowerInvariant(), out Object o) ? o : null;
        public Object LoadAsset(string name, System.Type type) { Object o = LoadAsset(name); return o != null && type.IsInstanceOfType(o) ? o : null; }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;
        public Object[] LoadAllAssets() => _assets.Values.ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _assets.Values.OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in _assets.Values) DestroyImmediate(o);
            _assets.Clear();
            DestroyImmediate(this);
        }
    }
}
