// Stand-in for UnityEngine's renderers (Mesh, SkinnedMesh, Line, Trail): materials, property blocks and settings held, bounds computed, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool _instanced;
        MaterialPropertyBlock _block;
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public bool isPartOfStaticBatch => false;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { _materials = _materials.Length > 0 ? _materials.ToArray() : new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => _materials.ToArray(); set => _materials = value?.ToArray() ?? new Material[0]; }
        public Material material { get { Instance(); return sharedMaterial; } }
        public Material[] materials { get { Instance(); return _materials.ToArray(); } }

        // The first read of material(s) gives this renderer its own copies, as Unity does.
        void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _blocks.Remove(materialIndex); else _blocks[materialIndex] = properties.Copy();
        }
        public bool HasPropertyBlock() => (_block != null && !_block.isEmpty) || _blocks.Values.Any(b => !b.isEmpty);

        public virtual Bounds localBounds { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && Camera.AnySees(bounds, gameObject.layer);

        // The world box around a local box under a transform.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : default; } set { } }
        public override Bounds bounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? WorldBox(transform, m.bounds) : base.bounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds? _local;
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public override Bounds localBounds { get => _local ?? (sharedMesh != null ? sharedMesh.bounds : default); set => _local = value; }
        public override Bounds bounds => WorldBox(rootBone != null ? rootBone : transform, localBounds);

        // No skinning runs here, so the baked mesh is the shared mesh in this renderer's space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            if (sharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
            if (!useScale) return;
            Vector3 s = transform.lossyScale;
            mesh.vertices = mesh.vertices.Select(v => Vector3.Scale(v, s)).ToArray();
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        List<Vector3> _points = new List<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthMultiplier * widthCurve.Evaluate(0f); set => widthCurve = AnimationCurve.Linear(0f, value / Div, 1f, endWidth / Div); }
        public float endWidth { get => widthMultiplier * widthCurve.Evaluate(1f); set => widthCurve = AnimationCurve.Linear(0f, startWidth / Div, 1f, value / Div); }
        float Div => widthMultiplier == 0f ? 1f : widthMultiplier;

        public int positionCount
        {
            get => _points.Count;
            set { int n = Mathf.Max(0, value); if (n < _points.Count) _points.RemoveRange(n, _points.Count - n); while (_points.Count < n) _points.Add(Vector3.zero); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _points.Count) { Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds (count {_points.Count})"); return; }
            _points[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < _points.Count ? _points[index] : Vector3.zero;

        public override Bounds bounds
        {
            get
            {
                if (_points.Count == 0) return base.bounds;
                var b = new Bounds(World(_points[0]), Vector3.zero);
                foreach (Vector3 p in _points) b.Encapsulate(World(p));
                b.Expand(Mathf.Max(startWidth, endWidth));
                return b;
            }
        }
        Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
    }

    public class TrailRenderer : Renderer
    {
        static readonly List<TrailRenderer> all = new List<TrailRenderer>();
        readonly List<(Vector3 at, float time)> _points = new List<(Vector3, float)>();
        public TrailRenderer() { all.Add(this); RenderLoop.Hook(); }
        internal override void Destroyed() => all.Remove(this);

        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; } = true;
        public bool autodestruct { get; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthMultiplier * widthCurve.Evaluate(0f); set => widthCurve = AnimationCurve.Linear(0f, value / Div, 1f, endWidth / Div); }
        public float endWidth { get => widthMultiplier * widthCurve.Evaluate(1f); set => widthCurve = AnimationCurve.Linear(0f, startWidth / Div, 1f, value / Div); }
        float Div => widthMultiplier == 0f ? 1f : widthMultiplier;
        public void Clear() => _points.Clear();
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.position, Vector3.zero);
                foreach (var p in _points) b.Encapsulate(p.at);
                return b;
            }
        }

        // Once a frame: the trail drops points older than `time` and takes the transform's new place.
        internal static void StepAll()
        {
            all.RemoveAll(t => t == null);
            foreach (TrailRenderer t in all.ToArray())
            {
                bool had = t._points.Count > 0;
                t._points.RemoveAll(p => Time.time - p.time > t.time);
                if (!t.gameObject.activeInHierarchy) continue;
                Vector3 at = t.transform.position;
                if (t.emitting && t.enabled && (t._points.Count == 0 || (t._points[t._points.Count - 1].at - at).magnitude >= t.minVertexDistance)) t._points.Add((at, Time.time));
                else if (t.autodestruct && had && t._points.Count == 0) Object.Destroy(t.gameObject);
            }
        }
    }

    // Work the drawing stand-ins do once a frame, after LateUpdate: cameras render (their callbacks run), trails and particles age.
    internal static class RenderLoop
    {
        static bool _hooked;
        static int _frame = -1;
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            EngineLoop.EndOfFrame += Frame;
        }
        static void Frame()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            TrailRenderer.StepAll();
            ParticleSystem.StepAll();
            Camera.RenderAll();
        }
    }
}
