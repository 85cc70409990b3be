using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun;

/// The burst left where a Portal Gun shot fails to make a portal: branches, a star, knotted sparks, a puff of
/// smoke and a soft flash, with a scorch mark left behind when the shot reached a surface.
internal sealed class PortalFizzle : MonoBehaviour
{
    /// <summary>
    /// Times below are seconds after the burst is made; sizes are in the burst's own plane, with
    /// local z pointing out of the surface.
    /// </summary>
    public const string Name = "PortalFizzle";

    private const float Burst = 0.015f;
    private const float Grow = 0.03f;
    private const float DieFrom = 0.03f;
    private const float DieTo = 0.10f;
    private const float StarFade = 0.04f;
    private const float StarGone = 0.07f;
    private const float KnotFrom = 0.04f;
    private const float KnotTo = 0.13f;
    private const float PuffFrom = 0.07f;
    private const float PuffTo = 0.40f;
    private const float ScorchFrom = 0.05f;
    private const float ScorchTo = 0.12f;
    /// <summary>
    /// The lifetime (Update destroys the burst here); PuffTo equals
    /// it, so the smoke runs to the end.
    /// </summary>
    private const float Life = 0.40f;
    private const float StubRun = 0.40f;
    private const float ScorchSize = 0.55f;
    private const float Above = 0.004f;

    private static readonly Color Grey = new Color(0.62f, 0.66f, 0.70f, 1f);
    private static readonly Color Smoke = new Color(0.55f, 0.56f, 0.58f, 1f);

    /// the fizzle's own branches
    private readonly List<List<Vector2>> _stubs = new List<List<Vector2>>();
    private readonly FlatFx _fx = new FlatFx();

    private float _over;
    private Color _colour;
    private bool _plain;
    private float _born;
    private Vector2[] _star;
    private Vector2[] _puff;
    private SurfaceProbe _probe;
    private Mesh _mesh;
    private Material _material;
    private PortalMark _scorch;

    /// Makes the burst at a point, facing out along the given normal.
    public static void Spawn(Vector3 point, Vector3 normal, Color colour, bool plain)
    {
        // A near-zero normal cannot be normalised into a direction, so the burst faces up instead.
        if (normal.sqrMagnitude < 0.01f)
            normal = Vector3.up;
        normal.Normalize();
        // The reference must not lie along the normal, or projecting it onto the plane would leave
        // a zero vector.
        Vector3 reference = Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward;
        Vector3 up = Vector3.ProjectOnPlane(reference, normal).normalized;

        GameObject go = new GameObject(Name);
        go.transform.SetPositionAndRotation(point, Quaternion.LookRotation(normal, up));
        go.AddComponent<PortalFizzle>().Begin(colour, plain);
    }

    private void Begin(Color colour, bool plain)
    {
        _colour = colour;
        _plain = plain;
        _born = Time.time;
        _probe = new SurfaceProbe(transform);
        // Seeded once, so the branches, star, puff and scorch keep one shape for the whole burst
        // but differ between bursts.
        System.Random rng = new System.Random(Random.Range(0, int.MaxValue));

        // The branches spreading out from the point, spaced roughly evenly around it.
        int count = _plain ? 4 : 6;
        float turn = (float)rng.NextDouble() * 360f;
        for (int i = 0; i < count; i++)
        {
            // Each branch takes its own slot of the circle, shifted by up to a fifth of a slot
            // either way; with 6 branches that is 60° slots with ±12° of jitter.
            Vector2 leader = FlatFx.Rotate(Vector2.right, turn + 360f * (i + ((float)rng.NextDouble() - 0.5f) * 0.4f) / count);
            _stubs.Add(FlatFx.Crack(rng, Vector2.zero, leader, StubRun * (0.8f + 0.4f * (float)rng.NextDouble()), 0.04f, 30f, 0.12f));
        }
        _star = PortalMarks.Star(rng, 7, 0.05f, 0.14f);
        _puff = PortalMarks.Star(rng, 9, 0.14f, 0.22f);

        _material = PortalVisuals.NewMaterial(Color.white);
        _mesh = new Mesh { name = Name, hideFlags = HideFlags.HideAndDontSave };
        _mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        Renderer r = gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = _material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        // Positive only over a portal; Z then uses this depth instead of probing the surface.
        _over = PortalAt(transform.position);

        // A scorch mark is burned into the surface, but not when the fizzle sits over a portal.
        Transform surface = SurfaceUnder(out bool markable);
        if (markable && _over <= 0f)
        {
            _scorch = PortalMarks.New("PortalFizzleMark", transform.position, transform.rotation, surface);
            if (_scorch != null)
            {
                SurfaceProbe lay = new SurfaceProbe(_scorch.transform);
                float sweep = PortalMarks.Fissure(_scorch.Fx, null, Vector2.zero, ScorchSize, plain ? 4 : 5, rng.Next(), lay.Z);
                // The scorch spreads from 0.05 s to 0.12 s after birth.
                _scorch.Spread(_born + ScorchFrom, ScorchTo - ScorchFrom, sweep);
                _scorch.Show();
            }
        }

        // the bright flash in front of it, coloured like the portal
        PortalEffects.Flash(transform.TransformPoint(new Vector3(0f, 0f, 0.3f)), Color.Lerp(colour, Color.white, 0.6f), 2.0f, 5.0f, DieTo);
        // Fills the mesh now so the first rendered frame already shows the burst.
        Draw(0f);
    }

    private static float PortalAt(Vector3 point)
    {
        foreach (Portal portal in PortalManager.All)
        {
            Vector3 local = portal.Pose.ToLocal(point);
            // Counts as over a portal only within 0.15 of its plane and inside its outline grown
            // by 5%.
            if (Mathf.Abs(local.z) < 0.15f && portal.Dims.Inside(new Vector3(local.x, local.y, 0f), 1.05f))
                return portal.Lift + 0.012f - local.z;
        }
        return 0f;
    }

    /// The nearest collider behind the fizzle's own surface.
    /// A player is not one: a fizzle on a player burns nothing.
    private Transform SurfaceUnder(out bool markable)
    {
        markable = false;
        // The ray starts 0.08 out along the normal and reaches 0.12 behind the point, so it finds
        // the surface even when the point sits slightly off it.
        if (!Physics.Raycast(transform.position + transform.forward * 0.08f, -transform.forward, out RaycastHit hit,
            0.2f, PortalPlacement.SolidMask(null), QueryTriggerInteraction.Ignore))
            return null;

        if (hit.collider.GetComponentInParent<PlayerHealth>() != null)
            return null;
        markable = true;
        return hit.collider.transform;
    }

    /// The ramp from 0 to 1 across `[from,to]`, holding the ends.
    private static float Ramp(float t, float from, float to) => Mathf.Clamp01((t - from) / (to - from));

    /// <summary>
    /// Cubic ease-out: fast start, slow finish; Ease(0.5) = 0.875.
    /// </summary>
    private static float Ease(float x)
    {
        x = Mathf.Clamp01(x);
        return 1f - (1f - x) * (1f - x) * (1f - x);
    }

    private static Color Alpha(Color c, float a)
    {
        c.a = Mathf.Clamp01(a);
        return c;
    }

    /// Over a portal it sits at the portal's own depth; elsewhere just above whatever it hit.
    private float Z(Vector2 p) => _over > 0f ? _over : _probe.Z(p) + Above;

    private void Update()
    {
        float t = Time.time - _born;
        if (t >= Life)
        {
            Destroy(gameObject);
            return;
        }
        Draw(t);
    }

    private void Draw(float t)
    {
        _fx.Clear();

        // A flicker of noise over the dying branches and the knots.
        float flicker = 0.7f + 0.3f * Mathf.PerlinNoise(t * 120f, 0.4f);
        float dying = Ease(Ramp(t, DieFrom, DieTo));
        Color heat = Color.Lerp(_colour, Color.white, 0.9f);

        // The smoke first, so everything else is drawn over it.
        if (t >= PuffFrom)
        {
            float e = Ramp(t, PuffFrom, PuffTo);
            // Starts at about 0.32, peaks at e ≈ 0.19, and is 0 from e ≈ 0.58 on (t ≈ 0.26 s),
            // since the sine argument is held at π.
            float alpha = 0.45f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, e * 1.3f + 0.25f));
            _fx.Fan(Vector2.zero, _puff, Alpha(Smoke, alpha), Alpha(Smoke, 0f), Z, lift: 0.003f, scale: 1.2f + 0.8f * e);
        }

        // The branches grow out from the point, then pull back, cool to grey and fade.
        float run = Ease(t / Grow) * Mathf.Lerp(1f, 0.45f, dying);
        if (t < 0.15f)
        {
            // The branches fade out between 0.10 s and 0.15 s.
            float fade = 1f - Ramp(t, DieTo, 0.15f);
            Color hot = Color.Lerp(heat, Grey, dying);
            Color cool = Color.Lerp(_colour, Grey, dying);
            float alpha = Mathf.Lerp(1f, flicker, dying) * fade;
            foreach (List<Vector2> stub in _stubs)
            {
                _fx.Glow(FlatFx.Cut(stub, run), Mathf.Lerp(0.03f, 0.022f, dying), 0.01f,
                    Alpha(hot, alpha), Alpha(cool, 0.45f * alpha), Z, 0.002f, !_plain);
            }
        }

        // The star, gone before only smoke is left.
        if (t < StarGone)
        {
            float alpha = 1f - Ramp(t, StarFade, StarGone);
            _fx.Fan(Vector2.zero, _star, Alpha(heat, alpha), Z, 0.005f, 0.4f + 0.6f * Ease(t / Burst));
        }

        // Short knotted sparks around the point, drawn afresh every frame.
        if (t >= KnotFrom && t < KnotTo)
        {
            // Seeded by frame number, so the knots take a new shape every frame.
            System.Random rng = new System.Random(Time.frameCount);
            float fade = 1f - Ramp(t, KnotTo - 0.03f, KnotTo);
            for (int i = 0; i < (_plain ? 3 : 6); i++)
            {
                Vector2 from = FlatFx.Rotate(new Vector2(0.06f, 0f), i * 60f + (float)rng.NextDouble() * 40f);
                List<Vector2> knot = FlatFx.Crack(rng, from, FlatFx.Rotate(from, 90f), 0.10f, 0.025f, 60f, 0.2f);
                _fx.Line(knot, 0.012f, 0.008f, Alpha(Color.Lerp(Grey, Color.white, 0.3f), fade * flicker), Z, 0.006f, null);
            }
        }

        _fx.Fill(_mesh);
    }

    /// <summary>
    /// Runtime-made meshes and materials are not freed with the GameObject, so they are destroyed
    /// here.
    /// </summary>
    private void OnDestroy()
    {
        if (_mesh != null)
            Destroy(_mesh);
        if (_material != null)
            Destroy(_material);
    }
}
