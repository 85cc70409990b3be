/*
 * Animates the weapon's two beam chambers and its lens flash. Awake finds BeamA, BeamB and their
 * halos, records their rest scales, and builds a point light for each chamber; Start finds the
 * PortalRailWeapon above this object. Fire records which chamber shot, restarts the flash clock
 * and tints the lens. Each Update then uses Fill to stretch the fired chamber's beams and set its
 * light by the share of cooldown elapsed. The other chamber stays full, and the lens glow shrinks
 * away over FlashTime.
 */
using UnityEngine;

namespace PortalGun;

/// <summary>
/// The Laser Rail's render: two beam chambers whose beams grow with the gun's recharge, each lit by a
/// small chamber light, and a lens glow that flashes in the shot's colour when the gun fires.
/// </summary>
public sealed class LaserRailFx : MonoBehaviour
{
    /// <summary>Share of the cooldown the fired chamber stays dark for before its beam starts growing.</summary>
    const float DarkFraction = 0.12f;

    /// <summary>
    /// Length of the lens flash in seconds, and the lens scale multiplier at its peak.
    /// </summary>
    const float FlashTime = 0.14f;
    const float FlashScale = 2.2f;
    /// <summary>
    /// Multiplied by the object's lossy x scale when applied.
    /// </summary>
    const float LightRange = 0.16f;
    const float LightIntensity = 9f;

    Transform _lensGlow;
    Renderer _lensRenderer;
    Vector3 _lensScale;
    /// <summary>
    /// One reusable block tints the lens per shot without instancing its material.
    /// </summary>
    MaterialPropertyBlock _block;
    private PortalRailWeapon _gun;
    bool _firedB;
    /// <summary>
    /// Static, so the readiness line is logged once across all instances.
    /// </summary>
    static bool _logged;
    readonly Beam[] _beams = new Beam[2];
    /// <summary>
    /// Starts large so no flash shows before the first Fire.
    /// </summary>
    float _sinceShot = 99f;

    void Awake()
    {
        _block = new MaterialPropertyBlock();
        for (var i = 0; i < 2; ++i)
        {
            var bank = i == 0 ? "A" : "B";
            var core = transform.Find("Beam" + bank);
            var halo = transform.Find("Beam" + bank + "Halo");
            // A missing child is stored as null with a rest scale of one; Grow skips null
            // transforms.
            _beams[i] = new Beam
            {
                Core = core,
                Halo = halo,
                CoreScale = core != null ? core.localScale : Vector3.one,
                HaloScale = halo != null ? halo.localScale : Vector3.one
            };
        }

        for (var i = 0; i < 2; ++i)
        {
            _beams[i].Light = ChamberLight(i == 1);
        }

        _lensGlow = transform.Find("LensGlow");
        if (_lensGlow != null)
        {
            _lensRenderer = _lensGlow.GetComponent<Renderer>();
            _lensScale = _lensGlow.localScale;
            _lensGlow.gameObject.SetActive(false); // lit a flash at a time
        }

        if (!_logged)
        {
            _logged = true;
            var found = _beams[0].Core != null && _beams[0].Halo != null && _beams[1].Core != null && _beams[1].Halo != null;
            Plugin.Log.LogInfo($"Laser Rail: beams ready (beam meshes {(found ? "found" : "MISSING")}, lens glow {(_lensGlow != null ? "found" : "MISSING")})");
        }
    }

    void Start()
    {
        _gun = GetComponentInParent<PortalRailWeapon>();
    }

    /// <summary>
    /// Needs both BeamX0 and BeamX1 and sits at their midpoint. It returns null otherwise, and
    /// LightChamber then skips that chamber.
    /// </summary>
    Light ChamberLight(bool isB)
    {
        var bank = isB ? "B" : "A";
        var first = transform.Find("Beam" + bank + "0");
        var second = transform.Find("Beam" + bank + "1");
        if (first == null || second == null)
        {
            return null;
        }

        var holder = new GameObject("ChamberLight" + bank);
        holder.transform.SetParent(transform, false);
        holder.transform.localPosition = (first.localPosition + second.localPosition) * 0.5f;
        var light = holder.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = PortalVisuals.ColourFor(true, isB);
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        return light;
    }

    void LightChamber(Beam b, float fill)
    {
        if (b.Light == null)
        {
            return;
        }

        // Lights only objects on the weapon's own layer. The mask and range are set each frame, so
        // layer or scale changes are picked up.
        b.Light.cullingMask = 1 << gameObject.layer;
        b.Light.range = LightRange * transform.lossyScale.x;
        // Flickers the intensity between 0.92 and 1.05. The light switches off at the same 0.02
        // fill threshold that Show uses.
        b.Light.intensity = LightIntensity * fill * Random.Range(0.92f, 1.05f);
        b.Light.enabled = fill > 0.02f;
    }

    public void Fire(bool isB)
    {
        _sinceShot = 0f;
        _firedB = isB;
        if (_lensRenderer != null)
        {
            var colour = PortalVisuals.ColourFor(true, isB);
            // Reads the existing block first so other properties already set on the renderer are
            // kept.
            _lensRenderer.GetPropertyBlock(_block);
            _block.SetColor("_Color", new Color(colour.r, colour.g, colour.b, 0.55f));
            _block.SetColor("_EmissionColor", colour * 2f);
            _lensRenderer.SetPropertyBlock(_block);
        }
    }

    /// <summary>How far the fired chamber has recharged: 0 while dark, 1 when the gun is ready.</summary>
    float Fill()
    {
        // With no gun found, both chambers show full beams.
        if (_gun == null)
        {
            return 1f;
        }

        var remaining = _gun.CooldownRemaining;
        if (remaining <= 0f)
        {
            return 1f;
        }

        // 0.88 is 1 - DarkFraction, so fill reaches 1 as the cooldown ends. With remaining = 0.264 fill is
        // 0 (12% elapsed); remaining = 0.15 gives 0.43. Anything from 0.3 up stays 0.
        return Mathf.Clamp01((1f - remaining / PortalRailWeapon.Cooldown - DarkFraction) / 0.88f);
    }

    void Update()
    {
        _sinceShot += Time.deltaTime;
        var fill = Fill();
        for (var bank = 0; bank < 2; ++bank)
        {
            // Parses as (bank == 1) == _firedB: chamber B is the shot side after a B shot, and A
            // is otherwise.
            var onShotSide = bank == 1 == _firedB;
            Show(_beams[bank], onShotSide ? fill : 1f);
            LightChamber(_beams[bank], onShotSide ? fill : 1f);
        }

        if (_lensGlow != null)
        {
            // The flash falls linearly from 1 to 0 over FlashTime. At 0.07 s it is 0.5, so the
            // lens is 1.4 × its rest scale; at 0 the object is deactivated.
            var flash = _sinceShot < FlashTime ? 1f - _sinceShot / FlashTime : 0f;
            if (_lensGlow.gameObject.activeSelf != flash > 0f)
            {
                _lensGlow.gameObject.SetActive(flash > 0f);
            }

            if (flash > 0f)
            {
                _lensGlow.localScale = _lensScale * Mathf.Lerp(0.6f, FlashScale, flash);
            }
        }
    }

    static void Show(Beam b, float fill)
    {
        var on = fill > 0.02f;
        // One shimmer value is shared by the core and halo so they flicker together.
        var shimmer = Random.Range(0.9f, 1.08f);
        Grow(b.Core, b.CoreScale, on, fill, shimmer);
        Grow(b.Halo, b.HaloScale, on, fill, shimmer);
    }

    static void Grow(Transform t, Vector3 rest, bool on, float fill, float shimmer)
    {
        if (t == null)
        {
            return;
        }

        if (t.gameObject.activeSelf != on)
        {
            t.gameObject.SetActive(on);
        }

        if (on)
        {
            // Only z follows the fill, so the beam grows along its local z, while x and y shimmer.
            t.localScale = new Vector3(rest.x * shimmer, rest.y * shimmer, rest.z * fill);
        }
    }

    sealed class Beam
    {
        public Transform Core;
        public Transform Halo;
        public Vector3 CoreScale;
        public Vector3 HaloScale;
        public Light Light;
    }
}
