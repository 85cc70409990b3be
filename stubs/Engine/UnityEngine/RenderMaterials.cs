// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock: named properties, keywords and queue held, nothing drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader reports the same two properties, _Color and _MainTex, whatever its name;
        /// Unity lists the shader's own properties.
        /// </summary>
        internal readonly List<string> Properties = new List<string> { "_Color", "_MainTex" };

        /// <summary>
        /// isSupported is always true and renderQueue is always 2000 here; Unity takes these from
        /// the graphics device and from the shader itself.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; } = 2000;

        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; }
        }

        // Every shader the game could name is taken to be in the build; one object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader { name = name };
            return s;
        }

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex];
    }

    public class Material : Object, ICloneableAsset
    {
        Dictionary<int, object> _values = new Dictionary<int, object>();
        HashSet<string> _keywords = new HashSet<string>();
        Shader _shader;
        int _queue = -1;

        public Material(Shader shader) { _shader = shader; name = ""; SetColor("_Color", Color.white); }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get => _queue >= 0 ? _queue : (_shader != null ? _shader.renderQueue : 2000); set => _queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        /// <summary>
        /// Always one pass here; Unity counts the shader's own passes.
        /// </summary>
        public int passCount => 1;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID) || (_shader != null && _shader.Properties.Any(p => Shader.PropertyToID(p) == nameID));

        T Get<T>(int id, T fallback) => _values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetInt(string name, int value) => _values[Shader.PropertyToID(name)] = (float)value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        // Nothing is drawn; a pass exists when its index is one the material has.
        public bool SetPass(int pass) => pass >= 0 && pass < passCount && _shader != null;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _values = new Dictionary<int, object>(mat._values);
            _keywords = new HashSet<string>(mat._keywords);
            _queue = mat._queue;
            globalIlluminationFlags = mat.globalIlluminationFlags;
            enableInstancing = mat.enableInstancing;
        }

        public Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
    }

    public sealed class MaterialPropertyBlock
    {
        Dictionary<int, object> _values = new Dictionary<int, object>();
        public bool isEmpty => _values.Count == 0;
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { _values = new Dictionary<int, object>(_values) };
        internal void CopyFrom(MaterialPropertyBlock other) { _values.Clear(); if (other != null) foreach (var p in other._values) _values[p.Key] = p.Value; }

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
    }
}
