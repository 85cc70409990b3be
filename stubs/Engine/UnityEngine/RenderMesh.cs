// Stand-in for UnityEngine's Mesh and MeshFilter: vertex, index, colour and uv data held, bounds and normals computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object, ICloneableAsset
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        Vector2[][] _uvs = new Vector2[8][];
        List<(int[] indices, MeshTopology topology)> _subs = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };

        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add((new int[0], MeshTopology.Triangles)); if (value >= 0 && value < _subs.Count) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Color[] colors { set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Color32[] colors32 { set => _colors = value != null ? value.Select(c => (Color)c).ToArray() : new Color[0]; }
        public Vector2[] uv { get => GetUV(0); set => _uvs[0] = value?.ToArray(); }
        public Vector2[] uv2 { get => GetUV(1); }
        Vector2[] GetUV(int channel) => _uvs[channel]?.ToArray() ?? new Vector2[0];
        public int[] triangles
        {
            get => _subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set { _subs = new List<(int[], MeshTopology)> { (value?.ToArray() ?? new int[0], MeshTopology.Triangles) }; RecalculateBounds(); }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0]; _uvs = new Vector2[8][];
            _subs = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
            bounds = default;
        }
        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => _colors = inColors.Select(c => (Color)c).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            foreach (int i in indices)
                if (i < 0 || i >= _vertices.Length) { Debug.LogError($"Mesh.SetIndices: index {i} out of range (vertex count {_vertices.Length})"); return; }
            _subs[submesh] = (indices.ToArray(), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(_vertices); }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var (indices, topology) in _subs)
            {
                if (topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void MarkDynamic() { }

        public Object CloneAsset()
        {
            var m = new Mesh { name = name + "(Clone)", bounds = bounds, indexFormat = indexFormat };
            m.CopyFrom(this);
            return m;
        }

        internal void CopyFrom(Mesh o)
        {
            _vertices = o._vertices.ToArray(); _normals = o._normals.ToArray(); _tangents = o._tangents.ToArray(); _colors = o._colors.ToArray();
            _uvs = o._uvs.Select(u => u?.ToArray()).ToArray();
            _subs = o._subs.Select(s => (s.indices.ToArray(), s.topology)).ToList();
            bounds = o.bounds;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
