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
        static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        internal readonly List<string> Properties = new List<string> { "_Color", "_MainTex" };

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public int maximumLOD { get; set; } = -1;

        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; }
        }
        internal static string NameOf(int id) { lock (Ids) return Ids.FirstOrDefault(p => p.Value == id).Key; }

        // Every shader the game could name is taken to be in the build; one object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader { name = name };
            return s;
        }

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex];
        public int FindPropertyIndex(string propertyName) => Properties.IndexOf(propertyName);

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(PropertyToID(name), out object v) && v is float f ? f : 0f;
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
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;
        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new HashSet<string>(value ?? new string[0]); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get { Vector4 st = GetVector("_MainTex_ST"); return HasValue("_MainTex_ST") ? new Vector2(st.x, st.y) : Vector2.one; } set { Vector2 o = mainTextureOffset; SetVector("_MainTex_ST", new Vector4(value.x, value.y, o.x, o.y)); } }
        public Vector2 mainTextureOffset { get { Vector4 st = GetVector("_MainTex_ST"); return new Vector2(st.z, st.w); } set { Vector2 s = mainTextureScale; SetVector("_MainTex_ST", new Vector4(s.x, s.y, value.x, value.y)); } }

        bool HasValue(string name) => _values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID) || (_shader != null && _shader.Properties.Any(p => Shader.PropertyToID(p) == nameID));

        T Get<T>(int id, T fallback) => _values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out object v) ? (v is int i ? i : v is float f ? f : 0f) : 0f;
        public void SetInt(string name, int value) => _values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int nameID, int value) => _values[nameID] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), default(Vector4));
        public Vector4 GetVector(int nameID) => Get(nameID, default(Vector4));
        public void SetMatrix(string name, Matrix4x4 value) => _values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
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
        public void Clear() => _values.Clear();
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { _values = new Dictionary<int, object>(_values) };
        internal void CopyFrom(MaterialPropertyBlock other) { _values.Clear(); if (other != null) foreach (var p in other._values) _values[p.Key] = p.Value; }

        T Get<T>(int id) => _values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(string name, int value) => _values[Shader.PropertyToID(name)] = (float)value;
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
    }
}
