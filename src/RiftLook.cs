using UnityEngine;

namespace PortalGun;

/// <summary>
/// The Rift made visible: the hole a cut leaves and the slit line, built procedurally with one
/// shared material, and the rift sounds.
/// </summary>
internal static class RiftLook
{
    /// <summary>The material's colour.</summary>
    private static readonly Color Dark = new Color(0.09f, 0.025f, 0.16f, 1f);

    /// <summary>The centre of a hole, and the colour of a slit.</summary>
    private static readonly Color Deep = new Color(0.08f, 0.08f, 0.08f, 1f);

    /// <summary>The rim of a hole.</summary>
    private static readonly Color Edge = new Color(1f, 1f, 1f, 0.95f);

    /// <summary>
    /// One material is shared by every hole and slit.
    /// </summary>
    private static Material _material;

    /// <summary>The rift's own material, on PortalVisuals' shader, created on first use.</summary>
    internal static Material Material
    {
        get
        {
            if (_material != null) return _material;
            _material = new Material(PortalVisuals.Shader) { name = "RiftDark", color = Dark };
            return _material;
        }
    }

    /// <summary>
    /// The kind is passed to RiftSound as an int, so this order is the sound index: Open 0, Eject
    /// 1, Seal 2, Cut 3.
    /// </summary>
    internal enum SoundKind { Open, Eject, Seal, Cut }

    /// <summary>Plays one of the rift sounds at a point.</summary>
    internal static void Sound(Vector3 at, SoundKind kind) => PortalEffects.RiftSound((int)kind, at);

    /// <summary>
    /// The tear a cut leaves: a ragged disc under <paramref name="parent"/>, dark at the centre with
    /// a lighter rim around it.
    /// </summary>
    internal static Transform Hole(Transform parent, float radius, System.Random rnd)
    {
        // 28 rim steps give 1 + 2 × 28 = 57 vertices (the centre, an inner ring and an outer ring)
        // and 3 × 28 = 84 triangles.
        const int N = 28;
        var v = new Vector3[1 + 2 * N];
        var col = new Color[v.Length];
        v[0] = Vector3.zero;
        col[0] = Deep;
        for (int i = 0; i < N; i++)
        {
            // Each angle is pushed forward by at most half a step, so the points stay in order and
            // the rings never fold over.
            float a = (i + (float)rnd.NextDouble() * 0.5f) / N * Mathf.PI * 2f;
            // Alternating 1 and 0.86 makes the jagged edge, a 12% chance cuts a notch to 0.7, and
            // the last factor adds up to ±6%. For example, an odd point with a notch and a last
            // factor of 1 sits at 0.86 × 0.7 = 0.602 of the radius.
            float r = radius * (i % 2 == 0 ? 1f : 0.86f) * (rnd.NextDouble() < 0.12 ? 0.7f : 1f) *
                (0.94f + 0.12f * (float)rnd.NextDouble());
            var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            v[1 + i] = d * r * 0.72f;
            col[1 + i] = Color.Lerp(Deep, Edge, 0.35f);
            v[1 + N + i] = d * r;
            col[1 + N + i] = Edge;
        }

        // Each step uses nine indices: one triangle to the centre and two for the quad between the
        // rings, all wound the same way.
        var tris = new int[9 * N];
        int k = 0;
        for (int i = 0; i < N; i++)
        {
            // Wraps the last step back to the first.
            int j = (i + 1) % N;
            tris[k++] = 0; tris[k++] = 1 + j; tris[k++] = 1 + i;
            tris[k++] = 1 + i; tris[k++] = 1 + j; tris[k++] = 1 + N + j;
            tris[k++] = 1 + i; tris[k++] = 1 + N + j; tris[k++] = 1 + N + i;
        }

        var mesh = new Mesh { name = "RiftHole", vertices = v, colors = col, triangles = tris };
        mesh.RecalculateBounds();

        // The hole takes the parent's layer so the same cameras draw it.
        var go = new GameObject("RiftHole") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go.transform;
    }

    /// <summary>
    /// A slit: a local-space line under <paramref name="parent"/> in the <see cref="Material"/>,
    /// thin at both ends and <paramref name="width"/> wide in the middle, with no points yet.
    /// </summary>
    internal static LineRenderer Slit(Transform parent, float width)
    {
        var go = new GameObject("RiftSlit") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = Material;
        // The points are local, so the slit moves with its parent.
        line.useWorldSpace = false;
        // With no caps, both ends come to a point at width 0.
        line.numCapVertices = 0;
        line.numCornerVertices = 2;
        line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, width), new Keyframe(1f, 0f));
        line.startColor = line.endColor = Deep;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.positionCount = 0;
        return line;
    }
}
