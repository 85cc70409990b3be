using System.Collections.Generic;
using UnityEngine;

namespace PortalGun;

/// <summary>
/// A portal closing: cracks run across it while its outline shrinks in, then
/// it pops as a flat star, leaving a scorch mark behind on the spot the
/// portal was.
/// </summary>
internal sealed class PortalClose : MonoBehaviour
{
    public const string Name = "PortalClose";

    /// <summary>
    /// Timeline in seconds: cracks grow from 0 to 0.06, and the outline shrinks from 0.06 to 0.16.
    /// The pop at 0.15 overlaps the end of the shrink.
    /// </summary>
    private const float CrackRun = 0.06f, ShrinkFrom = 0.06f, ShrinkTo = 0.16f, FissureSpread = 0.08f;
    private const float GlowHold = 0.6f, GlowCool = 3f;
    /// <summary>
    /// The star reaches full size at 0.17, holds until 0.20, and is faded out by 0.30.
    /// </summary>
    private const float PopAt = 0.15f, PopFull = 0.17f, PopFade = 0.20f, PopGone = 0.30f;

    /// <summary>Whole life, pops included.</summary>
    private const float Length = 0.32f;

    /// <summary>How far above the opening the light is drawn.</summary>
    private const float Above = 0.006f;

    private Color _colour;
    private Vector2[] _edge, _star, _starGlow;
    private bool _plain, _popped;
    private float _born;

    private SurfaceProbe _probe;
    private Mesh _mesh;
    private Material _material;
    private readonly List<List<Vector2>> _cracks = [];
    private readonly FlatFx _fx = new();
    private PortalMark _fissure;
    private PortalPose _pose;
    /// <summary>
    /// Static, so the summary is logged once for all closes in a run.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// Draws the close over a closing portal's outline.
    /// </summary>
    public static void Spawn(PortalPose pose, PortalDims dims, Color colour, Vector2[] opening, bool plain)
    {
        var go = new GameObject(Name);
        go.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
        // With no torn opening, the close follows the portal's plain outline.
        go.AddComponent<PortalClose>().Begin(pose, colour, opening ?? dims.Outline(0), plain);
    }

    private void Begin(PortalPose pose, Color colour, Vector2[] edge, bool plain)
    {
        _pose = pose;
        _colour = colour; _edge = edge; _plain = plain;
        _born = Time.time;
        _probe = new SurfaceProbe(transform);

        // One generator drives the cracks, both stars and the scorch seed, so each close gets its
        // own layout.
        var random = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));

        // Cracks start at points spread around the edge and run toward the middle.
        int n = plain ? 4 : 7;
        for (int i = 0; i < n; i++)
        {
            // Seam i sits near i/n of the way round, nudged by up to a quarter step. Adding
            // edge.Length keeps the value positive before the cast and modulo. With 64 points, n
            // of 7 and the lowest nudge, i of 0 gives -2.3 + 64 = 61.7, so index 61 rather than
            // -2.
            int seam = (int)((edge.Length * (i + ((float)random.NextDouble() - 0.5f) * 0.5f)) / n + edge.Length) % edge.Length;
            Vector2 from = edge[seam];
            _cracks.Add(FlatFx.Crack(random, from, -from, from.magnitude * 0.95f, 0.05f, 24f, 0.08f));
        }
        _star = PortalMarks.Star(random, 7, 0.06f, 0.20f);
        _starGlow = PortalMarks.Star(random, 7, 0.12f, 0.34f);

        _material = PortalVisuals.NewMaterial(Color.white);
        _mesh = new Mesh { name = Name, hideFlags = HideFlags.HideAndDontSave };
        _mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var r = gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = _material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        // The scorch left behind, following the surface with its own probe.
        int fissureSeed = random.Next();
        _fissure = PortalMarks.New("PortalFissure", pose.Position, pose.Rotation, null);
        // New can return null (the log calls this Reduce VFX), and then no scorch is left.
        if (_fissure != null)
        {
            _fissure.Maker = pose;
            var probe = new SurfaceProbe(_fissure.transform);
            float depth = PortalMarks.Fissure(_fissure.Fx, _fissure.GlowFx,
                Vector2.zero, 1f, plain ? 5 : 7, fissureSeed, probe.Z);
            // The scorch starts spreading at the pop, not at spawn.
            _fissure.Spread(_born + PopAt, FissureSpread, depth);
            _fissure.Glow(colour, GlowHold, GlowCool);
            _fissure.Show();
        }

        PortalEffects.Flash(pose.Position + pose.Normal * 0.4f, Color.Lerp(colour, Color.white, 0.4f), 3f, 8f, PopAt);

        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogInfo($"Portal close: {n} cracks, {(plain ? "Simple" : "Torn")} look, Scorch {(_fissure != null ? "on" : "off (Reduce VFX)")} (logged once)");
        }

        // Drawn once now so the mesh has content before the first Update.
        Draw(0);
    }

    /// <summary>
    /// from must be below to, because equal bounds divide by zero.
    /// </summary>
    private static float Ramp(float t, float from, float to)
        => Mathf.Clamp01((t - from) / (to - from));

    /// <summary>Decelerating, so the death is over fast rather than lingering.</summary>
    private static float Ease(float x)
    {
        // Cubic ease-out: 0.5 gives 0.875.
        x = Mathf.Clamp01(x);
        return 1f - (1f - x) * (1f - x) * (1f - x);
    }

    private Color Hot(float white, float alpha)
    {
        var c = Color.Lerp(_colour, Color.white, white);
        c.a = Mathf.Clamp01(alpha);
        return c;
    }

    private float Z(Vector2 p) => _probe.Z(p) + Above;  // our own lift on top

    private void Update()
    {
        float t = Time.time - _born;
        // The scorch is its own object and stays after this one is destroyed.
        if (t >= Length) { Destroy(gameObject); return; }

        // The second flash fires once, on the first frame at or past the pop.
        if (!_popped && t >= PopAt)
        {
            _popped = true;
            PortalEffects.Flash(transform.TransformPoint(new Vector3(0, 0, 0.4f)),
                Color.Lerp(_colour, Color.white, 0.7f), 4f, 7f, 0.12f);
        }
        Draw(t);
    }

    private void Draw(float t)
    {
        _fx.Clear();

        // The opening: every edge coming in toward the middle at once, with its
        // own little wobble so the retreat is not a perfect outline.
        float s = Ramp(t, ShrinkFrom, ShrinkTo);
        // The shrink speeds up toward the end. At t 0.11, s is 0.5 and scale is 0.75.
        float scale = 1f - s * s;
        // Flicker stays between about 0.8 and 1.0.
        float jitter = 0.8f + 0.20f * Mathf.PerlinNoise(t * 90f, 0.7f);

        // From 0.16 on, the outline has shrunk to nothing and is skipped.
        if (scale > 0.02f)
        {
            var outline = new Vector2[_edge.Length];
            for (int i = 0; i < _edge.Length; i++)
            {
                Vector2 p = _edge[i];
                // Neighbours wrap around the closed outline. The wobble moves each point up to
                // 0.02 across their chord.
                Vector2 tangent = _edge[(i + 1) % _edge.Length] - _edge[(i + _edge.Length - 1) % _edge.Length];
                Vector2 inward = new Vector2(tangent.y, -tangent.x).normalized;
                outline[i] = (p + inward * ((Mathf.PerlinNoise(i * 0.7f, t * 40f) - 0.5f) * 0.04f)) * scale;
            }

            // Depth offsets rise from 0 for this fill to 0.005 for the star, layering each later
            // part over the earlier ones.
            _fx.Fan(Vector2.zero, outline, Hot(0.1f + 0.6f * s, 0.85f),
                Z, 0, 1);

            // Repeats the first point to close the ring.
            var ring = new List<Vector2>(outline) { outline[0] };
            float glowWidth = Mathf.Lerp(0.05f, 0.04f, s);
            _fx.Glow(ring, glowWidth, glowWidth,
                Hot(0.92f, jitter), Hot(0.35f, 0.5f * jitter), Z, 0.001f, !_plain);

            // The cracks grow out first, then run to full length as it shrinks.
            float crackRun = Mathf.Lerp(0.55f * Ease(t / CrackRun), 1f, s);
            // crackRun is 0.55 at t 0.06 and reaches 1 when the shrink ends. For example, t 0.03
            // gives 0.55 × 0.875 ≈ 0.48.
            foreach (var crack in _cracks)
            {
                var line = FlatFx.Cut(crack, crackRun);
                for (int i = 0; i < line.Count; i++) line[i] *= scale;
                // Width never drops below 40% of full, so cracks stay visible as the outline
                // closes.
                _fx.Glow(line, 0.035f * Mathf.Max(scale, 0.4f), 0.015f,
                    Hot(0.95f, jitter), Hot(0.30f, 0.45f * jitter), Z, 0.003f, !_plain);
            }
        }

        // The pop: one flat star.
        if (t >= PopAt && t < PopGone)
        {
            // The star grows from 0.4 to 1.0 between 0.15 and 0.17.
            float size = 0.4f + 0.6f * Ease(Ramp(t, PopAt, PopFull));
            // Full strength until 0.20, gone by 0.30.
            float fade = 1f - Ramp(t, PopFade, PopGone);

            if (!_plain)
                _fx.Fan(Vector2.zero, _starGlow, Hot(0.5f, 0.5f * fade),
                    Z, 0.004f, size);
            _fx.Fan(Vector2.zero, _star, Hot(0.95f, fade), Z, 0.005f, size);
        }

        _fx.Fill(_mesh, transform, _pose);  // follows a re-pose
    }

    private void OnDestroy()
    {
        // Only the mesh and material made here are freed. The scorch mark is left in place.
        if (_mesh != null) Destroy(_mesh);
        if (_material != null) Destroy(_material);
    }
}
