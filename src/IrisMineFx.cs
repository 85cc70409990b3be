/*
 * Animates a mine through four phases chosen by a phase field that Update reads every frame: held,
 * placed hover, priming and blast. Each phase computes a petal angle, core height and scale and
 * glow levels, then hands them to Pose and Glow. Init lazily caches the Petal, MineCore, Lightning
 * and Emitter children and runs at the start of every entry point, so Placed, Prime, Detonate and
 * Update may come in any order. Detonate unparents the petals as Debris, spawns cube chunks and a
 * MinePillar, and schedules the root's destruction; those objects then time and destroy
 * themselves.
 */
using UnityEngine;

namespace PortalGun;

/// <summary>
/// The mine's story, animated. The core is an iris cut into four petals across a hinge
/// (the "Petal" children); opening twirls them around their hinge axes and brightens the
/// orb. Hover burn, prime open further with a swell and a buzz of lightning, then a
/// shatter that clears the trap out of the world.
///
/// The priming and blast timelines are counted in frames at 24fps.
/// </summary>
public sealed class IrisMineFx : MonoBehaviour
{
    /// <summary>
    /// Converts seconds into frames: Update multiplies phase time by it for the priming and blast
    /// timelines, and absolute time by it for the idle wobble.
    /// </summary>
    const float Fps = 24f;

    // Marks on the timeline (frames).
    const float Apex = 8f, Drop = 10f, Hit = 12f, VanishFrames = 3f;

    // Core heights and scales for the iris positions.
    const float ApexHeight = 0.39f,
        HitHeight = 0.05f,
        Swell = 2.3f,
        HitWide = 4.2f,
        HitTall = 0.5f,
        LightScale = 0.3f;

    /// <summary>
    /// Starts as Held, the enum's first member, until Placed, Prime or Detonate changes it.
    /// </summary>
    Phase _phase;
    /// <summary>
    /// Time.time when the current phase began; Update subtracts it to get the phase's own clock.
    /// </summary>
    float _since;
    /// <summary>
    /// Root x scale captured once in Init; the light range, the chunk spawn offset and the root
    /// scale set in HitPose and Blast are multiplied by it, so a scaled mine keeps its proportions.
    /// </summary>
    float _baseScale = 1f;
    Transform[] _petals;
    Vector3[] _petalAxis;
    Transform _core, _lightning;
    Material _coreMat, _lampMat;
    Light _light;
    bool _ready;

    // What we're animating between. Prime records where it is so the iris picks up from
    // there, not from its idea of where it was.
    float _angle0, _height0, _scale0;
    /// <summary>
    /// Last values Pose applied. _scale holds only the wide value, so priming swells both width and
    /// height from that one number.
    /// </summary>
    float _angle, _height, _scale;

    /// <summary>
    /// Set only by Prime, so a Detonate without priming finds it null and skips the slam.
    /// </summary>
    MineImplosion _implosion;
    /// <summary>
    /// Makes Blast hide the renderers once rather than every frame.
    /// </summary>
    bool _gone;

    /// <summary>
    /// Returns at once after the first call. Children that are missing stay null, and every later
    /// user of them checks for null.
    /// </summary>
    void Init()
    {
        if (_ready)
        {
            return;
        }
        _ready = true;
        _baseScale = transform.localScale.x;
        _petals = new Transform[4];
        _petalAxis = new Vector3[4];
        for (var i = 0; i < 4; ++i)
        {
            _petals[i] = transform.Find("Petal" + i);
            if (_petals[i] == null)
            {
                continue;
            }
            // Each petal's hinge is the horizontal axis it sits at: twirl about that axis
            // (flipping sign for the half that swings the other way) so it tips outward.
            var local = _petals[i].localPosition;
            // Horizontal direction from the mine's centre to the petal; the cross product with up
            // gives the horizontal hinge that runs along the petal's edge.
            var outward = new Vector3(local.x, 0f, local.z).normalized;
            var axis = Vector3.Cross(Vector3.up, outward);
            // Checks whether a positive 30-degree turn about this axis tips the up vector toward
            // the outside; if it does not, the axis is flipped so a positive angle always opens
            // the petal outward.
            if (Vector3.Dot(Quaternion.AngleAxis(30f, axis) * Vector3.up, outward) < 0f)
            {
                axis = -axis;
            }
            _petalAxis[i] = axis;
        }
        _core = transform.Find("MineCore");
        if (_core != null)
        {
            // Pillar later renders with this same instance, so the pillar shows the core's last
            // intensity.
            _coreMat = _core.GetComponent<Renderer>()?.material; // our own copy
            _lightning = _core.Find("Lightning");
        }
        var lamps = transform.Find("Emitter");
        if (lamps != null)
        {
            _lampMat = lamps.GetComponent<Renderer>()?.material;
        }
    }

    /// <summary>
    /// Starts the hover timeline. The light is added only when none exists yet, so calling Placed
    /// again restarts the hover without stacking lights. At base scale 1 its range is 1.6.
    /// </summary>
    public void Placed()
    {
        Init();
        _phase = Phase.Placed;
        _since = Time.time;
        if (_core != null && _light == null)
        {
            _light = _core.gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 1.6f * _baseScale;
            _light.shadows = LightShadows.None;
        }
    }

    public void Prime()
    {
        Init();
        // A second swell would snap back to the apex pose and pop, so guard it.
        if (_phase == Phase.Priming || _phase == Phase.Blast)
        {
            return;
        }
        // Snapshots the current pose so the first priming segment blends from wherever hover or
        // held left the iris.
        _angle0 = _angle;
        _height0 = _height;
        _scale0 = _scale;
        _phase = Phase.Priming;
        _since = Time.time;
        // Falls back to white when there is no emitter material.
        var flash = _lampMat != null ? _lampMat.color : Color.white; // the emitter's own hue
        _implosion = MineImplosion.Begin(transform, flash);
    }

    /// <summary>The trigger: stop colliding, throw the pieces, raise the pillar and clear
    /// the root two seconds later.</summary>
    public void Detonate(GameObject root)
    {
        Init();
        // Repeat calls return here. Detonate can also arrive straight from hover without Prime,
        // and then the pose jumps directly to the blast curve.
        if (_phase == Phase.Blast)
        {
            return;
        }
        _phase = Phase.Blast;
        _since = Time.time;
        // The true flag includes colliders on inactive children.
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
        {
            c.enabled = false;
        }
        if (_lightning != null)
        {
            _lightning.gameObject.SetActive(false);
        }
        var colour = _lampMat != null ? _lampMat.color : Color.white;
        if (_implosion != null)
        {
            _implosion.Slam(); // the collapse snaps shut as the pieces fly
        }
        ThrowPetals();
        ThrowChunks();
        Pillar(colour);
        // The petals were already unparented and the chunks and pillar are created at the scene
        // root, so this timed destroy takes none of them.
        Destroy(root, 2f);
    }

    void Update()
    {
        Init();
        // t is seconds in the current phase, and f is absolute frames; the phase handlers turn t
        // into frames where they need to.
        var t = Time.time - _since;
        var f = Time.time * Fps; // frames, for the idle wobble
        switch (_phase)
        {
            case Phase.Held: Held(f); break;
            case Phase.Placed: Hover(t, f); break;
            // For example, 0.25 s after Prime gives p = 6, which still falls inside the swell
            // segment before Apex at 8.
            case Phase.Priming: Priming(t * Fps, f); break;
            case Phase.Blast: Blast(t * Fps); break;
        }
    }

    /// <summary>
    /// The petal twitch runs only on two of every five frames ((int)f % 5 is 0 or 1). The lamps
    /// alternate between 0.6 and 0.15 every 12 frames, and the point light stays at 0.
    /// </summary>
    void Held(float f)
    {
        float pulse = 1f + 0.05f * Mathf.Sin(f * 4.7f);
        Pose(
            angle: (int)f % 5 < 2 ? 1.2f * Mathf.Sin(f * 2.1f) : 0f,
            height: 0.09f + 0.002f * Mathf.Sin(f * 3.3f),
            wide: pulse,
            tall: pulse);
        Glow(orb: 1f, lamps: (int)f / 12 % 2 == 0 ? 0.6f : 0.15f, light: 0f);
    }

    void Hover(float t, float f)
    {
        // Opens to 72 degrees with an OutBack overshoot over 0.583 s (about 14 frames), then
        // wobbles by ±1.5. OutBack(1) is exactly 1, so the handover to the wobble has no jump.
        float angle = t < 0.583f ? 72f * OutBack(t / 0.583f, 1.6f) : 72f + 1.5f * Mathf.Sin(f * 0.5f);
        // Eases from 0.09 up to 0.09 + 0.125 = 0.215 by 0.75 s, the exact base of the later
        // wobble. The width uses the same timing, going from 1 to 1.125.
        float height = t < 0.75f
            ? 0.09f + 0.125f * Smooth(t / 0.75f)
            : 0.215f + 0.004f * Mathf.Sin(f * 0.35f);
        float wide = t < 0.75f ? 1f + 0.125f * Smooth(t / 0.75f) : 1.125f + 0.04f * Mathf.Sin(f * 0.9f);
        Pose(angle, height, wide, wide);
        // Burn: lamps on beats, light building - it's getting ready to turn on you.
        Glow(
            orb: 1.3f,
            lamps: (int)f / 3 % 2 == 0 ? 2.4f : 0.4f,
            light: 0.8f + 2.2f * Smooth(t / 0.67f));
    }

    /// <summary>
    /// p is frames since Prime. Frames 0–8 swell from the snapshot to the apex pose, frames 8–10
    /// squash while the flash fades, frames 10–12 drop the core toward the hit height, and HitPose
    /// holds from frame 12 on.
    /// </summary>
    void Priming(float p, float f)
    {
        if (p < Apex)
        {
            // The height adds an ease-out on top of Smooth. At p = 4, k = 0.5 and the factor is
            // 0.75, so starting from a hover height of 0.215 the core reaches 0.215 + 0.175 × 0.75
            // ≈ 0.341.
            float k = Smooth(p / Apex);
            float swell = Mathf.Lerp(_scale0, Swell, k);
            Pose(
                angle: Mathf.Lerp(_angle0, 38f, k) + 4f * k * Mathf.Sin(f * 2.7f),
                height: _height0 + (ApexHeight - _height0) * (1f - (1f - k) * (1f - k))
                    + 0.004f * k * Mathf.Sin(f * 3.9f),
                wide: swell * (1f + 0.07f * k * Mathf.Sin(f * 4.3f)),
                tall: swell * (1f + 0.07f * k * Mathf.Sin(f * 4.3f + 1.7f)));
            Glow(orb: 1.3f + 1.2f * k, lamps: (int)f % 2 == 0 ? 3.5f : 0.3f, light: 3f + 6f * k);
            Lightning(true);
        }
        else if (p < Drop)
        {
            float k = Smooth((p - Apex) / (Drop - Apex));
            Pose(
                angle: 38f + 1.5f * Mathf.Sin(f * 3.1f),
                height: ApexHeight + 0.0025f * Mathf.Sin(f * 5.1f),
                wide: Swell + 0.45f * k,
                tall: Swell - 0.6f * k);
            // The flash: blown out by the hit frame.
            Glow(orb: Mathf.Lerp(2.5f, 0.6f, k), lamps: 0f, light: Mathf.Lerp(9f, 1f, k));
            Lightning(false);
        }
        else if (p < Hit)
        {
            // k is linear here, but the height falls by k², so the drop speeds up. At p = 11, k =
            // 0.5 and the height is 0.39 − 0.34 × 0.25 = 0.305.
            float k = (p - Drop) / (Hit - Drop);
            Pose(38f, ApexHeight + (HitHeight - ApexHeight) * k * k, 1.5f, 3.6f);
            Glow(orb: 1.8f, lamps: 0f, light: 5f);
        }
        else
        {
            HitPose();
        }
    }

    /// <summary>
    /// Also squashes the root to (1.12, 0.7, 1.12). Blast starts from exactly these values at fade
    /// 0, so the switch to Blast keeps the same root scale.
    /// </summary>
    void HitPose()
    {
        Pose(130f, HitHeight, HitWide, HitTall);
        Glow(orb: 3.2f, lamps: 4f, light: 22f);
        transform.localScale = new Vector3(1.12f, 0.7f, 1.12f) * _baseScale;
    }

    /// <summary>
    /// k is frames since Detonate. fade reaches 1 after 3 frames (0.125 s). The root's y scale is
    /// floored at 0.001 rather than reaching zero.
    /// </summary>
    void Blast(float k)
    {
        var fade = Smooth(k / VanishFrames);
        // Core flattens and spreads while the light blows out.
        if (_core != null)
        {
            _core.localPosition = new Vector3(0f, HitHeight, 0f);
            _core.localScale = new Vector3(
                HitWide * (1f + 0.4f * fade),
                HitTall * (1f - fade) + 0.01f,
                HitWide * (1f + 0.4f * fade));
        }
        transform.localScale = new Vector3(1.12f + 0.15f * fade, Mathf.Max(0.7f * (1f - fade), 0.001f), 1.12f + 0.15f * fade) * _baseScale;
        if (_light != null)
        {
            // Decays from the hit light, which is about 2.43 at k = 1, and is forced to 0 from
            // frame 4.
            _light.intensity = k < VanishFrames + 1f ? 22f * Mathf.Exp(-k) * LightScale : 0f;
        }
        if (k >= VanishFrames && !_gone)
        {
            _gone = true;
            // Includes inactive children. The thrown petals are no longer children, so they stay
            // visible as debris.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
        }
    }

    /// <summary>
    /// Rotates only petals still parented to this transform, so after ThrowPetals nothing overrides
    /// the rotation that Debris applies. Records the values that Prime snapshots.
    /// </summary>
    void Pose(float angle, float height, float wide, float tall)
    {
        _angle = angle;
        _height = height;
        _scale = wide;
        for (var i = 0; i < 4; ++i)
        {
            if (_petals[i] != null && _petals[i].parent == transform)
            {
                _petals[i].localRotation = Quaternion.AngleAxis(angle, _petalAxis[i]);
            }
        }
        if (_core == null)
        {
            return;
        }
        _core.localPosition = new Vector3(0f, height, 0f);
        _core.localScale = new Vector3(wide, tall, wide);
    }

    /// <summary>
    /// The emission is the lamp colour scaled by lamps, the light colour follows the lamp colour,
    /// and the light intensity is scaled by LightScale; for example, light 3 gives 0.9.
    /// </summary>
    void Glow(float orb, float lamps, float light)
    {
        if (_coreMat != null && _coreMat.HasProperty("_Intensity"))
        {
            _coreMat.SetFloat("_Intensity", orb);
        }
        if (_lampMat != null)
        {
            _lampMat.SetColor("_EmissionColor", _lampMat.color * lamps);
        }
        if (_light != null)
        {
            if (_lampMat != null)
            {
                _light.color = _lampMat.color;
            }
            _light.intensity = light * LightScale;
        }
    }

    /// <summary>
    /// Clamped smoothstep; for example, 0.25 maps to 0.15625.
    /// </summary>
    static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Back easing: returns 0 at t = 0 and 1 at t = 1, and rises above 1 in between by an amount
    /// set by s.
    /// </summary>
    static float OutBack(float t, float s = 1.6f)
    {
        t = Mathf.Clamp01(t) - 1f;
        return 1f + t * t * ((s + 1f) * t + s);
    }

    void Lightning(bool on)
    {
        // Toggles the object only on a change, avoiding redundant SetActive calls each frame.
        if (_lightning != null && _lightning.gameObject.activeSelf != on)
        {
            _lightning.gameObject.SetActive(on);
        }
    }

    void ThrowPetals()
    {
        for (var i = 0; i < 4; ++i)
        {
            Transform p = _petals[i];
            if (p == null)
            {
                continue;
            }
            // The petal's horizontal offset, converted to world space, gives its outward throw
            // direction.
            Vector3 outward = transform.TransformDirection(new Vector3(p.localPosition.x, 0f, p.localPosition.z).normalized);
            Vector3 velocity = outward * Random.Range(1.3f, 2f) + transform.up * Random.Range(1.2f, 2f);
            p.SetParent(null, true); // world-space from here; Debris just carries it
            // Spins at 600–1100 degrees per second, flies for 0.5 s, then shrinks over 0.15 s.
            Debris.Throw(p.gameObject, velocity, Random.Range(600f, 1100f), 0.5f, 0.15f);
        }
    }

    void ThrowChunks()
    {
        // Chunks prefer Body's material and fall back to the first child renderer's material.
        var material = GetComponentInChildren<Renderer>()?.sharedMaterial;
        Transform body = transform.Find("Body");
        if (body != null)
        {
            material = body.GetComponent<Renderer>()?.sharedMaterial ?? material;
        }
        for (var i = 0; i < 6; ++i)
        {
            // Six chunks spaced π/3 radians (60°) apart, each jittered by ±0.3 rad.
            var angle = i * Mathf.PI / 3f + Random.Range(-0.3f, 0.3f);
            Vector3 outward = transform.TransformDirection(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The chunk needs no collider: Debris does its own linecast for landing.
            Destroy(c.GetComponent<Collider>());
            c.name = "MineChunk";
            c.layer = gameObject.layer;
            if (material != null)
            {
                c.GetComponent<Renderer>().sharedMaterial = material;
            }
            // Spawns 0.17 × base scale out from the centre and 0.01 up along the mine's up axis.
            c.transform.position = transform.position + outward * (0.17f * _baseScale) + transform.up * 0.01f;
            c.transform.rotation = Random.rotation;
            c.transform.localScale = Vector3.one * Random.Range(0.03f, 0.05f);
            Vector3 velocity = outward * Random.Range(1f, 1.7f) + transform.up * Random.Range(1.6f, 2.4f);
            Debris.Throw(c, velocity, Random.Range(300f, 800f), 1.25f, 0.35f);
        }
    }

    void Pillar(Color colour)
    {
        // Without the core's mesh host or material there is nothing to draw, so no pillar is made.
        if (_core == null || _coreMat == null)
        {
            return;
        }
        // Created at the scene root, so destroying the mine root leaves it running.
        var pillar = new GameObject("MinePillar");
        pillar.layer = gameObject.layer;
        pillar.transform.SetPositionAndRotation(transform.position, transform.rotation);
        MeshFilter mesh = _core.GetComponent<MeshFilter>();
        var column = new GameObject("Column");
        column.transform.SetParent(pillar.transform, false);
        column.layer = gameObject.layer;
        column.AddComponent<MeshFilter>().sharedMesh = mesh != null ? mesh.sharedMesh : null;
        Renderer r = column.AddComponent<MeshRenderer>();
        r.sharedMaterial = _coreMat; // the core's own clone
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pillar.AddComponent<MinePillar>();
    }

    enum Phase
    {
        Held,
        Placed,
        Priming,
        Blast
    }
}

/// <summary>Rises, counts, fades. Unparented from the mine root, so the platform's
/// disposal never takes it mid-boom.</summary>
public sealed class MinePillar : MonoBehaviour
{
    float _start;
    Transform _column;

    void Start()
    {
        _start = Time.time;
        // Child 0 is the Column that Pillar creates as the pillar's only child.
        _column = transform.GetChild(0);
    }

    void Update()
    {
        // Frames since start; the pillar lives 6 frames, which is 0.25 s.
        var f = (Time.time - _start) * 24f;
        if (f >= 6f)
        {
            Destroy(gameObject);
            return;
        }
        // The diameter shrinks linearly from 1.4 to 0 over the 6 frames. The length starts at half
        // and is full from frame 1. At f = 3 the diameter is 0.7 and the length is 1.
        var diameter = 1.4f * (1f - Mathf.Min(f / 6f, 1f));
        var length = Mathf.Min((f + 1f) / 2f, 1f);
        _column.localScale = new Vector3(diameter, 10.4f * length, diameter);
        // Raises the column by half its length factor as it grows.
        _column.localPosition = new Vector3(0f, 0.5f * length, 0f);
    }
}

/// <summary>One fragment of a shattered mine, flung by the expansion and spinning until it
/// lands, then shrinking away.</summary>
public sealed class Debris : MonoBehaviour
{
    Vector3 _velocity, _spinAxis;
    float _spin, _life, _fade, _start;
    Vector3 _scale;
    bool _landed;

    /// <summary>
    /// Re-evaluated on every access, so each Update step queries it afresh.
    /// </summary>
    static int LevelMask => PortalPlacement.SolidMask(null);

    internal static void Throw(GameObject piece, Vector3 velocity, float spinDegPerSecond, float life, float fade)
    {
        var d = piece.AddComponent<Debris>();
        d._velocity = velocity;
        d._spin = spinDegPerSecond;
        d._spinAxis = Random.onUnitSphere;
        d._life = life;
        d._fade = fade;
        d._start = Time.time;
        // Keeps the starting scale so the shrink can scale down from it.
        d._scale = piece.transform.localScale;
    }

    void Update()
    {
        var t = Time.time - _start;
        if (t > _life + _fade)
        {
            Destroy(gameObject);
            return;
        }
        if (t > _life)
        {
            // Shrinks linearly to zero over _fade. With life 0.5 and fade 0.15, at t = 0.575 the
            // scale is half.
            transform.localScale = _scale * (1f - (t - _life) / _fade);
        }
        if (_landed)
        {
            return; // it stays where it hit, shrinking to nothing
        }
        float dt = Time.deltaTime;
        // Velocity is updated before position, so each step moves with gravity already applied.
        _velocity += Physics.gravity * dt;
        Vector3 from = transform.position;
        Vector3 to = from + _velocity * dt;
        // Sweeps the whole step so fast pieces cannot pass through thin geometry. On a hit the
        // piece sits 1 cm off the surface along the normal and stops moving and spinning. Triggers
        // are ignored.
        if (Physics.Linecast(from, to, out RaycastHit hit, LevelMask, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point + hit.normal * 0.01f;
            _landed = true;
            return;
        }
        transform.position = to;
        transform.Rotate(_spinAxis, _spin * dt, Space.World);
    }
}
