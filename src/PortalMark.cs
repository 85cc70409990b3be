using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun
{
    /// <summary>
    /// One burnt mark on a surface: soot drawn into <see cref="Fx"/> and, when it glows, a bright copy
    /// in <see cref="GlowFx"/>. It may spread out from its centre along its cracks, glows and cools,
    /// holds, then fades and goes. Whatever an open Portal's Opening covers is clipped away.
    /// </summary>
    internal sealed class PortalMark : MonoBehaviour
    {
        /// <summary>How soft the front of a spreading mark is, in metres.</summary>
        private const float SpreadEdge = 0.03f;

        public readonly FlatFx Fx = new FlatFx();
        public readonly FlatFx GlowFx = new FlatFx();

        /// <summary>The pose of the Portal that made the mark: its own Opening does not clip it.</summary>
        public PortalPose? Maker;

        private float _born, _hold, _fade;
        private float _spreadFrom, _spreadFor, _reach = -1f;
        private Color _glowColour = Color.white;
        private float _glowHold, _glowCool;
        private bool _glows;
        private Part _soot, _glow;
        private bool _settled;

        /// <summary>One drawn layer: its mesh and the colours it was drawn in.</summary>
        private sealed class Part
        {
            public Mesh Mesh;
            public Material Material;
            public Color[] Drawn, Shown;
            public float[] Tags;
            public bool[] Covered;
            public Vector3[] Points;
        }

        /// <summary>Starts the mark's life: full for <paramref name="hold"/> seconds, then fading over <paramref name="fade"/>.</summary>
        public void Begin(string what, float hold, float fade)
        {
            gameObject.name = what;
            _born = Time.time;
            _hold = Mathf.Max(0f, hold);
            _fade = Mathf.Max(0.01f, fade);
        }

        /// <summary>Spreads out from the centre, starting at time <paramref name="start"/>, to
        /// <paramref name="reach"/> metres along its cracks over <paramref name="duration"/> seconds.</summary>
        public void Spread(float start, float duration, float reach)
        {
            _spreadFrom = start;
            _spreadFor = Mathf.Max(0.001f, duration);
            _reach = reach;
        }

        /// <summary>The bright copy shows in <paramref name="colour"/> once spread, holds
        /// <paramref name="hold"/> seconds and cools over <paramref name="cool"/>.</summary>
        public void Glow(Color colour, float hold, float cool)
        {
            _glows = true;
            _glowColour = colour;
            _glowHold = Mathf.Max(0f, hold);
            _glowCool = Mathf.Max(0.01f, cool);
        }

        /// <summary>Builds the mark from what was drawn and shows it.</summary>
        public void Show()
        {
            _soot = Build("Soot", Fx);
            if (_glows && GlowFx.Vertices.Count > 0) _glow = Build("Glow", GlowFx);
            Clip();
        }

        /// <summary>Works out again which parts an open Portal covers.</summary>
        public void Clip()
        {
            ClipPart(_soot);
            ClipPart(_glow);
            _settled = false;
            Refresh();
        }

        private void ClipPart(Part part)
        {
            if (part == null) return;
            for (int i = 0; i < part.Points.Length; i++)
                part.Covered[i] = PortalMarks.Covered(transform.TransformPoint(part.Points[i]), Maker);
        }

        private Part Build(string name, FlatFx fx)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var part = new Part
            {
                Mesh = new Mesh { name = PortalMarks.Name, hideFlags = HideFlags.HideAndDontSave },
                Material = PortalVisuals.NewMaterial(Color.white),
                Drawn = fx.Colours.ToArray(),
                Tags = fx.Tags.ToArray(),
                Points = fx.Vertices.ToArray(),
            };
            part.Shown = new Color[part.Drawn.Length];
            part.Covered = new bool[part.Drawn.Length];
            part.Mesh.MarkDynamic();
            fx.Fill(part.Mesh);
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = part.Material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return part;
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (!PortalMarks.Allowed || age >= _hold + _fade)
            {
                Destroy(gameObject);
                return;
            }
            Refresh();
        }

        /// <summary>Sets every vertex's colour for now: spread, glow, life and clipping. Nothing is
        /// redone once the mark stands still.</summary>
        private void Refresh()
        {
            if (_soot == null) return;
            float now = Time.time;
            float life = 1f - Mathf.Clamp01((now - _born - _hold) / _fade);
            // Nothing shows before the spread starts, not even the centre.
            float front = _reach < 0f ? float.MaxValue
                : now < _spreadFrom ? -2f * SpreadEdge : _reach * Mathf.Clamp01((now - _spreadFrom) / _spreadFor);
            float glowFrom = (_reach < 0f ? _born : _spreadFrom + _spreadFor) + _glowHold;
            float glow = _glows ? 1f - Mathf.Clamp01((now - glowFrom) / _glowCool) : 0f;
            bool still = life >= 1f && front >= _reach && (glow <= 0f || !_glows || now < glowFrom);
            if (still && _settled) return;
            _settled = still;

            Paint(_soot, life, front, Color.white);
            if (_glow != null) Paint(_glow, life * glow, front, _glowColour);
        }

        private static void Paint(Part part, float alpha, float front, Color tint)
        {
            for (int i = 0; i < part.Drawn.Length; i++)
            {
                Color d = part.Drawn[i];
                var c = new Color(d.r * tint.r, d.g * tint.g, d.b * tint.b, d.a);
                float shown = part.Covered[i] ? 0f : Mathf.Clamp01((front - part.Tags[i]) / SpreadEdge + 1f);
                part.Shown[i] = PortalMarks.Fade(c, c.a * alpha * shown);
            }
            part.Mesh.colors = part.Shown;
        }

        private void OnDestroy()
        {
            PortalMarks.Forget(this);
            foreach (Part part in new[] { _soot, _glow })
            {
                if (part == null) continue;
                if (part.Mesh != null) Destroy(part.Mesh);
                if (part.Material != null) Destroy(part.Material);
            }
        }
    }
}
