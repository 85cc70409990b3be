using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Muzzle effects for the rail weapons: a branching discharge for the storm rail, an expanding pulse
    /// for the laser rail.
    /// </summary>
    internal static class RailMuzzleFlash
    {
        /// <summary>
        /// A discharge: a brief star of white plasma, tongues reaching ahead AND to the side, because
        /// current spreads, and a bright halo about its root. Not a thin line going one way.
        /// </summary>
        public static void Storm(Vector3 muzzle, Vector3 forward, Color colour)
        {
            // The strobe is spawned separately, so it still appears when StormDischarge.Spawn
            // returns early for lack of a line material.
            StormDischarge.Spawn(muzzle, forward, colour);
            PortalEffects.Sparks(muzzle, forward, Color.Lerp(colour, Color.white, 0.30f), 40, 70f);
            // The strobe lives 0.22 s, slightly longer than the discharge's 0.20 s, so the light
            // outlasts the lines by a couple of frames.
            StrobeLight.Spawn(muzzle, colour, 6f, 9f, 0.22f);
        }

        /// <summary>
        /// A laser: nothing like the lightning discharge. There is no fork of plasma here, just an expanding
        /// ring running outward and thinning to nothing, with a brief flare across it where it passes the
        /// barrel and brightness in the bore: a pulse of emitted light, not a discharge.
        /// </summary>
        public static void Laser(Vector3 muzzle, Vector3 forward, Color colour)
        {
            LaserPulse.Spawn(muzzle, forward, colour);
            PortalEffects.Sparks(muzzle + forward * 0.03f, forward, Color.Lerp(colour, Color.white, 0.5f), 18, 6f);
            PortalEffects.Flash(muzzle, Color.Lerp(colour, Color.white, 0.25f), 4f, 12f, 0.07f);
        }

        /// <summary>A world-space line on the shared solid material.</summary>
        private static LineRenderer Line(Transform parent, float width)
        {
            LineRenderer r = Bolts.NewLine(parent, true, width);
            r.sharedMaterial = LiveLines.Solid;
            // The spawned objects are never moved from the origin, so with world-space positions
            // the lines stay where they were fired while the gun moves on.
            r.useWorldSpace = true;
            return r;
        }

        /// <summary>
        /// See <see cref="Storm"/>. World-space: these read neither from the gun nor from the
        /// shot, so they follow nothing.
        /// </summary>
        private sealed class StormDischarge : MonoBehaviour
        {
            private const float Life = 0.20f;

            // Length of the main tongue at its start.
            private const float Reach = 1.6f;

            private readonly List<LineRenderer> _branches = new List<LineRenderer>();
            private readonly List<LineRenderer> _ring = new List<LineRenderer>();
            private readonly List<LineRenderer> _corona = new List<LineRenderer>();
            private LineRenderer _main;
            private LineRenderer _halo;
            private Vector3 _at;
            private Vector3 _dir;
            private Vector3 _side;
            private Vector3 _up;
            private Color _colour;
            private float _age;
            private float _next;

            public static void Spawn(Vector3 at, Vector3 dir, Color colour)
            {
                // Without the line material nothing is created at all, so no empty object is left
                // waiting to be destroyed.
                if (PortalEffects.LineMaterial == null) return;
                GameObject o = new GameObject("StormRailDischarge");
                StormDischarge s = o.AddComponent<StormDischarge>();
                s._at = at;
                s._colour = colour;
                // A zero direction has no normal to take, so it falls back to world forward.
                s._dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                // Crossing with world up fails as the direction nears vertical, so at |y| ≥ 0.9
                // world right is used instead. _side and _dir are then unit and perpendicular, so
                // _up needs no normalising.
                s._side = Vector3.Cross(s._dir, Mathf.Abs(s._dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                s._up = Vector3.Cross(s._side, s._dir);
                s._halo = Line(o.transform, 0.09f);
                s._main = Line(o.transform, 0.035f);
                for (int i = 0; i < 4; i++) s._branches.Add(Line(o.transform, 0.014f));
                for (int i = 0; i < 6; i++) s._ring.Add(Line(o.transform, 0.018f));
                for (int i = 0; i < 7; i++) s._corona.Add(Line(o.transform, 0.026f));
                s.Redraw();
            }

            private void Update()
            {
                _age += Time.deltaTime;
                // This is checked before the redraw, so nothing is rebuilt on the frame the object
                // goes.
                if (_age >= Life) { Destroy(gameObject); return; }
                // Rebuilt at short random intervals, not at render rate.
                if (_age >= _next) Redraw();
                // The fade runs from 1 at spawn towards 0 at Life. The halo keeps only 35% of it
                // and the branches 85%.
                float fade = 1f - _age / Life;
                Bolts.Colour(_main, _colour, fade);
                Bolts.Colour(_halo, _colour, fade * 0.35f);
                foreach (LineRenderer l in _branches) Bolts.Colour(l, _colour, fade * 0.85f);
                foreach (LineRenderer l in _ring) Bolts.Colour(l, _colour, fade);
                foreach (LineRenderer l in _corona) Bolts.Colour(l, _colour, fade);
            }

            private void Redraw()
            {
                // At 25 to 45 ms per rebuild, the 0.2 s life sees roughly five to eight shapes,
                // counting the one drawn at spawn.
                _next = _age + Random.Range(0.025f, 0.045f);

                // The main tongue: slightly off dead ahead, because nothing is exactly.
                float len = Reach * Mathf.Lerp(1f, 0.55f, _age / Life) * Random.Range(0.85f, 1f);
                // The tip strays up to 8% of the length on each side axis, for example up to 0.128
                // at the full 1.6.
                Vector3 tip = _at + _dir * len + (_side * Random.Range(-1f, 1f) + _up * Random.Range(-1f, 1f)) * len * 0.08f;
                Bolts.Jagged(_main, _at, tip, 12, 0.12f);
                Bolts.Jagged(_halo, _at, tip, 6, 0.06f);

                // Branches peel off the main stroke at an angle to it. A current spreads: a discharge with
                // no sideways reach reads as a line, not as light.
                foreach (LineRenderer b in _branches)
                {
                    // About a quarter of the branches are left out of each rebuild, so the count
                    // changes from shape to shape.
                    if (Random.value < 0.25f) { b.positionCount = 0; continue; }
                    // The integer range excludes its upper bound, so roots come from the interior
                    // of the main stroke, away from its last points. Max(2, …) keeps the range
                    // non-empty on a short stroke, giving index 1.
                    int from = Random.Range(1, Mathf.Max(2, _main.positionCount - 2));
                    Vector3 root = _main.GetPosition(from);
                    Vector3 away = _dir * Random.Range(0.3f, 0.8f);
                    Vector3 outward = (_side * Random.Range(-1f, 1f) + _up * Random.Range(-1f, 1f)).normalized;
                    // The forward part (0.3 to 0.8) is added to a unit sideways vector, so every
                    // branch leans both ahead and out. It runs 0.15 to 0.45 long.
                    Vector3 end = root + (away + outward).normalized * Random.Range(0.15f, 0.45f);
                    Bolts.Jagged(b, root, end, 5, 0.30f);
                }

                // A few sparks that did not make the tongue: a real one sprays whatever boils off.
                foreach (LineRenderer c in _corona)
                {
                    if (Random.value < 0.20f) { c.positionCount = 0; continue; }
                    float ang = Random.Range(0f, 2f * Mathf.PI);
                    // The spark leaves the root 0.25 to 0.55 sideways and 0.05 to 0.3 ahead.
                    Vector3 spray = (_side * Mathf.Cos(ang) + _up * Mathf.Sin(ang)) * Random.Range(0.25f, 0.55f)
                        + _dir * Random.Range(0.05f, 0.3f);
                    Bolts.Jagged(c, _at, _at + spray, 6, 0.30f);
                }

                // The crackling halo about the root.
                foreach (LineRenderer l in _ring)
                {
                    if (Random.value < 0.20f) { l.positionCount = 0; continue; }
                    float a0 = Random.Range(0f, 2f * Mathf.PI);
                    float a1 = a0 + Random.Range(0.6f, 1.4f);
                    Vector3 p0 = _at + (_side * Mathf.Cos(a0) + _up * Mathf.Sin(a0)) * 0.10f;
                    // Each arc starts on a 0.10 circle and ends 0.10 to 0.16 out, 0.6 to 1.4 radians round.
                    Vector3 p1 = _at + (_side * Mathf.Cos(a1) + _up * Mathf.Sin(a1)) * 0.10f * Random.Range(1f, 1.6f);
                    Bolts.Jagged(l, p0, p1, 4, 0.35f);
                }

            }
        }

        /// <summary>
        /// A brief point of light at the barrel: the light people actually notice on discharge, separate from
        /// the line.
        /// </summary>
        private sealed class StrobeLight : MonoBehaviour
        {
            private Light _light;
            private float _peak;
            private float _life;
            private float _age;

            public static void Spawn(Vector3 at, Color colour, float range, float intensity, float life)
            {
                GameObject o = new GameObject("StormRailStrobe");
                o.transform.position = at;
                StrobeLight s = o.AddComponent<StrobeLight>();
                s._light = o.AddComponent<Light>();
                s._light.type = LightType.Point;
                // A discharge's light is whiter than the coil colour.
                s._light.color = Color.Lerp(colour, Color.white, 0.3f);
                s._light.range = range;
                // No shadows: several of these per second.
                s._light.shadows = LightShadows.None;
                s._peak = intensity;
                s._life = life;
                s._light.intensity = intensity;
            }

            private void Update()
            {
                _age += Time.deltaTime;
                if (_age >= _life) { Destroy(gameObject); return; }
                // The fall runs from 1 to 0 over the life. At the halfway point with a peak of 9,
                // a frame shows either 4.5 or the dipped 0.675.
                float fall = 1f - _age / _life;
                // Jump off the peak: a flashing light does that, and a release must not fade smoothly.
                _light.intensity = _peak * fall * (Random.value < 0.35f ? 0.15f : 1f);
            }
        }

        /// <summary>
        /// See <see cref="Laser"/>. World-space, so the ring expands from the barrel rather than up it.
        /// </summary>
        private sealed class LaserPulse : MonoBehaviour
        {
            // Short: this is a flash the eye takes in once, not a discharge that plays out.
            private const float Life = 0.16f;
            // How far ahead of the barrel the beam runs.
            private const float Length = 3f;
            private const int RingPoints = 32;

            private LineRenderer _core;
            private LineRenderer _glow;
            private LineRenderer _ring;
            private LineRenderer _ringGlow;
            private LineRenderer _streakH;
            private LineRenderer _streakV;
            private Vector3 _at;
            private Vector3 _dir;
            private Vector3 _side;
            private Vector3 _up;
            private Color _colour;
            private float _age;

            public static void Spawn(Vector3 at, Vector3 dir, Color colour)
            {
                if (PortalEffects.LineMaterial == null) return;
                GameObject o = new GameObject("LaserRailPulse");
                LaserPulse l = o.AddComponent<LaserPulse>();
                l._at = at;
                l._colour = colour;
                l._dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                l._side = Vector3.Cross(l._dir, Mathf.Abs(l._dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                l._up = Vector3.Cross(l._side, l._dir);
                // A wide soft line under a thin bright one: the glow that makes a long straight beam read as
                // light rather than a line, at two segments' cost instead of a real light.
                l._glow = Line(o.transform, 0.07f);
                l._core = Line(o.transform, 0.022f);
                l._ringGlow = Line(o.transform, 0.03f);
                l._ring = Line(o.transform, 0.010f);
                // Two flare lines crossing at the barrel: the burst of light where the pulse leaves it.
                l._streakH = Line(o.transform, 0.018f);
                l._streakV = Line(o.transform, 0.012f);
                foreach (LineRenderer s in new[] { l._streakH, l._streakV })
                {
                    // The width the line was created with is read before the curve is replaced.
                    // The streak is zero at both ends and reaches that width at the middle point,
                    // the barrel.
                    s.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, s.widthCurve.Evaluate(0f)), new Keyframe(1f, 0f));
                }
                foreach (LineRenderer r in new[] { l._core, l._glow, l._ring, l._ringGlow })
                {
                    // The width is held constant along the length; for the beam lines, Draw then
                    // scales it with widthMultiplier.
                    r.widthCurve = AnimationCurve.Constant(0f, 1f, r.widthCurve.Evaluate(0f));
                }
                // The ring point count is set once here, and Draw writes exactly RingPoints
                // positions, so the two must match. With loop on, the last point joins back to the
                // first.
                foreach (LineRenderer r in new[] { l._ring, l._ringGlow }) { r.loop = true; r.numCapVertices = 0; r.positionCount = RingPoints; }
                // The pulse is drawn at once, so the first rendered frame already shows it before
                // Update runs.
                l.Draw(0f);
            }

            private void Update()
            {
                _age += Time.deltaTime;
                if (_age >= Life) { Destroy(gameObject); return; }
                Draw(_age / Life);
            }

            private void Draw(float t)
            {
                float a = 1f - t;

                // The beam itself: extends ahead of the barrel and pulls back to nothing as it ends.
                Vector3 tip = _at + _dir * Length * Mathf.Min(1f, t * 4f + 0.35f);
                // The root trails at 0.9·Length·t, so near the end only the last few tenths of the
                // beam remain, for example 2.7 to 3 as t nears 1.
                Vector3 root = _at + _dir * Length * t * 0.9f;
                foreach (LineRenderer r in new[] { _core, _glow })
                {
                    r.positionCount = 2;
                    r.SetPosition(0, root); r.SetPosition(1, tip);
                    r.widthMultiplier = a;
                }
                Paint(_core, Color.Lerp(_colour, Color.white, 0.75f), a);
                Paint(_glow, _colour, a * 0.45f);

                // The expanding ring, and two flare lines crossing at the barrel as it leaves.
                float ringR = Mathf.Lerp(0.03f, 0.32f, 1f - (1f - t) * (1f - t));
                for (int i = 0; i < RingPoints; i++)
                {
                    float ang = i * 2f * Mathf.PI / RingPoints;
                    // The ring drifts up to 0.05 ahead of the barrel as it grows.
                    Vector3 p = _at + _dir * (0.05f * t) + (_side * Mathf.Cos(ang) + _up * Mathf.Sin(ang)) * ringR;
                    _ring.SetPosition(i, p);
                    _ringGlow.SetPosition(i, p);
                }
                Paint(_ring, Color.Lerp(_colour, Color.white, 0.5f), a);

                // The flare is gone by t ≈ 0.45, under half the pulse.
                float flare = Mathf.Clamp01(1f - t * 2.2f);
                // The half-lengths shrink from 0.9 to 0.54 across and from 0.30 to 0.18 up, never
                // to zero, while the flare value dims them.
                Streak(_streakH, _side, 0.9f * (0.6f + 0.4f * flare), flare);
                Streak(_streakV, _up, 0.30f * (0.6f + 0.4f * flare), flare * 0.8f);
                Paint(_ringGlow, _colour, a * 0.40f);
            }

            private void Streak(LineRenderer l, Vector3 axis, float halfLength, float alpha)
            {
                l.positionCount = 3;
                l.SetPosition(0, _at - axis * halfLength);
                l.SetPosition(1, _at);
                l.SetPosition(2, _at + axis * halfLength);
                // Whiter at the core than the ring: it is just light.
                Paint(l, Color.Lerp(_colour, Color.white, 0.6f), alpha);
            }

            private static void Paint(LineRenderer l, Color c, float alpha)
            {
                // Any alpha in the passed colour is overwritten, and both ends get the same
                // colour.
                c.a = alpha;
                l.startColor = c;
                l.endColor = c;
            }
        }
    }
}
