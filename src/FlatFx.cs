using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Flat effects drawn in a local plane (local z out of the surface) and lifted onto it by a
    /// height function, gathered into one vertex-coloured mesh: filled fans, tapering lines and
    /// glowing lines. Each vertex may carry a tag, how far along its crack it lies, for marks that
    /// spread.
    /// </summary>
    internal sealed class FlatFx
    {
        /// <summary>How much wider a glow's halo is than its core.</summary>
        private const float HaloWidth = 2.5f;

        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Color> Colours = new List<Color>();
        internal readonly List<float> Tags = new List<float>();
        internal readonly List<int> Triangles = new List<int>();

        private static readonly List<Vector3> Moved = new List<Vector3>();

        public void Clear()
        {
            Vertices.Clear();
            Colours.Clear();
            Tags.Clear();
            Triangles.Clear();
        }

        /// <summary>Puts what was drawn into the mesh, in the drawing's own frame.</summary>
        public void Fill(Mesh mesh) => Fill(mesh, Vertices);

        /// <summary>Puts what was drawn in the frame of <paramref name="pose"/> into a mesh held by
        /// <paramref name="holder"/>, so it stays on the pose however the holder is moved.</summary>
        public void Fill(Mesh mesh, Transform holder, PortalPose pose)
        {
            Moved.Clear();
            for (int i = 0; i < Vertices.Count; i++) Moved.Add(holder.InverseTransformPoint(pose.ToWorld(Vertices[i])));
            Fill(mesh, Moved);
        }

        private void Fill(Mesh mesh, List<Vector3> vertices)
        {
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(Colours);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>An outline filled in one colour around a point, scaled by <paramref name="scale"/>
        /// and raised <paramref name="lift"/> off the surface.</summary>
        public void Fan(Vector2 at, Vector2[] outline, Color colour, Func<Vector2, float> z, float lift, float scale)
            => Fan(at, outline, colour, colour, z, lift, scale);

        /// <summary>An outline filled around a point, shading from <paramref name="inner"/> there to
        /// <paramref name="outer"/> at the rim. <paramref name="lift"/>: how far it is raised off the
        /// surface; <paramref name="scale"/>: how far it runs out, as a share of the outline.</summary>
        public void Fan(Vector2 at, Vector2[] outline, Color inner, Color outer, Func<Vector2, float> z, float lift, float scale)
        {
            if (outline == null || outline.Length < 3) return;
            int centre = Add(at, inner, z, lift, 0f);
            for (int i = 0; i < outline.Length; i++) Add(at + outline[i] * scale, outer, z, lift, 0f);
            for (int i = 0; i < outline.Length; i++)
            {
                Triangles.Add(centre);
                Triangles.Add(centre + 1 + i);
                Triangles.Add(centre + 1 + (i + 1) % outline.Length);
            }
        }

        /// <summary>A ribbon along the points, <paramref name="w0"/> wide at the first and tapering to
        /// <paramref name="w1"/> at the last; <paramref name="tags"/> (or none) tags each point.</summary>
        public void Line(List<Vector2> points, float w0, float w1, Color colour, Func<Vector2, float> z, float lift, float[] tags)
        {
            int n = points != null ? points.Count : 0;
            if (n < 2) return;
            int first = Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 along = points[Mathf.Min(i + 1, n - 1)] - points[Mathf.Max(i - 1, 0)];
                if (along.sqrMagnitude < 1e-12f) along = Vector2.right;
                Vector2 side = new Vector2(-along.y, along.x).normalized * (Mathf.Lerp(w0, w1, i / (float)(n - 1)) * 0.5f);
                float tag = tags != null && i < tags.Length ? tags[i] : 0f;
                Add(points[i] + side, colour, z, lift, tag);
                Add(points[i] - side, colour, z, lift, tag);
                if (i == 0) continue;
                int a = first + 2 * (i - 1);
                Triangles.Add(a); Triangles.Add(a + 1); Triangles.Add(a + 3);
                Triangles.Add(a); Triangles.Add(a + 3); Triangles.Add(a + 2);
            }
        }

        /// <summary>A hot core line, over a wider halo in the cool colour when <paramref name="halo"/>.</summary>
        public void Glow(List<Vector2> line, float w0, float w1, Color hot, Color cool, Func<Vector2, float> z, float lift, bool halo)
        {
            if (halo) Line(line, w0 * HaloWidth, w1 * HaloWidth, cool, z, lift, null);
            Line(line, w0, w1, hot, z, lift + 0.0005f, null);
        }

        private int Add(Vector2 p, Color colour, Func<Vector2, float> z, float lift, float tag)
        {
            Vertices.Add(new Vector3(p.x, p.y, (z != null ? z(p) : 0f) + lift));
            Colours.Add(colour);
            Tags.Add(tag);
            return Vertices.Count - 1;
        }

        /// <summary>A vector turned anticlockwise by degrees.</summary>
        public static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// A jagged crack from a point along a heading, <paramref name="length"/> long in steps of
        /// about <paramref name="step"/>: each step turns up to <paramref name="wander"/> degrees,
        /// drawn back toward the first heading, and is longer or shorter by up to
        /// <paramref name="jitter"/> of a step.
        /// </summary>
        public static List<Vector2> Crack(System.Random rnd, Vector2 start, Vector2 dir, float length, float step, float wander, float jitter)
        {
            var points = new List<Vector2> { start };
            Vector2 leader = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector2.right;
            Vector2 heading = leader, at = start;
            float run = 0f;
            for (int i = 0; i < 1000 && run < length - 1e-4f; i++)
            {
                heading = Rotate(heading, ((float)rnd.NextDouble() * 2f - 1f) * wander);
                heading = (heading + leader * 0.5f).normalized;
                float s = Mathf.Clamp(step * (1f + ((float)rnd.NextDouble() * 2f - 1f) * jitter), 0.001f, length - run);
                at += heading * s;
                run += s;
                points.Add(at);
            }
            return points;
        }

        /// <summary>The first share (0 to 1) of a line by its length, as a new list.</summary>
        public static List<Vector2> Cut(List<Vector2> line, float run)
        {
            var cut = new List<Vector2>();
            if (line == null || line.Count == 0) return cut;
            float[] along = Along(line, 0f);
            float keep = along[along.Length - 1] * Mathf.Clamp01(run);
            cut.Add(line[0]);
            for (int i = 1; i < line.Count; i++)
            {
                if (along[i] < keep)
                {
                    cut.Add(line[i]);
                    continue;
                }
                float span = along[i] - along[i - 1];
                cut.Add(span > 1e-6f ? Vector2.Lerp(line[i - 1], line[i], (keep - along[i - 1]) / span) : line[i]);
                break;
            }
            return cut;
        }

        /// <summary>How far along the line each point lies, counting from <paramref name="start"/>.</summary>
        public static float[] Along(List<Vector2> line, float start)
        {
            var along = new float[line.Count];
            if (along.Length == 0) return along;
            along[0] = start;
            for (int i = 1; i < along.Length; i++) along[i] = along[i - 1] + Vector2.Distance(line[i - 1], line[i]);
            return along;
        }
    }
}
