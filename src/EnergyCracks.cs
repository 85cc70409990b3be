using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    // Crackles of energy: little twisty streaks that throw themselves out from a point. Used for the shell of
    // a fired portal and for short bursts of crackles.
    //
    // A crackle is a LineRenderer on the shared LiveLines.Solid material.
    internal static class EnergyCracks
    {
        private const float Wander = 28.0f;  // degrees, either way, of a crack's random turns
        private const float KinkChance = 0.15f; // chance a crack kinks sharply instead (the electric-shock look)

        // Throws a crack out of a point: a random walk that keeps going until it has covered `length`.
        public static void Wavy(List<Vector3> points, Vector3 start, Vector3 dir, float length, float step)
        {
            points.Clear();
            points.Add(start);
            var current = start;
            var travelled = 0f;
            // step must be positive whenever length is: with step 0 the walk covers no distance
            // and never ends. A length of 0 or less leaves only the start point.
            while (travelled < length)
            {
                var bend = Random.Range(-Wander, Wander);
                if (Random.value < KinkChance)
                {
                    // A kink turns 50 to 75 degrees, either way.
                    bend = (Random.value < 0.5f ? -1f : 1f) * Random.Range(50f, 75f);
                }
                var axis = Vector3.Cross(dir, Random.onUnitSphere);
                // The cross product vanishes when the random point lies along dir, so up serves as
                // the fallback axis.
                if (axis.sqrMagnitude < 0.0001f)
                {
                    axis = Vector3.Cross(dir, Vector3.up);
                }
                // Rotation keeps dir's length, so dir should be unit length for travelled to match
                // the distance actually walked.
                dir = (Quaternion.AngleAxis(bend, axis.normalized) * dir);
                var seg = step * Random.Range(0.7f, 1.3f);
                current += dir * seg;
                travelled += seg;
                points.Add(current);
            }
        }

        // A random direction turned off an axis by between `minAngle` and `maxAngle` degrees.
        public static Vector3 OffAxis(Vector3 axis, float minAngle, float maxAngle)
        {
            var off = Vector3.Cross(axis, Random.onUnitSphere);
            if (off.sqrMagnitude < 0.0001f)
            {
                off = Vector3.Cross(axis, Vector3.up);
            }
            // The result keeps axis's length.
            return (Quaternion.AngleAxis(Random.Range(minAngle, maxAngle), off.normalized) * axis);
        }

        internal static LineRenderer NewLine(Transform parent, float width, Color colour)
        {
            var go = new GameObject("EnergyCrack");
            go.transform.SetParent(parent, false);
            // The crack shares its parent's layer, so cameras that cull by layer treat it like the
            // object it hangs off.
            go.layer = parent.gameObject.layer;
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = LiveLines.Solid;
            line.useWorldSpace = false; // these travel with their parent
            line.textureMode = LineTextureMode.Stretch;
            // Rounded joins and caps, so a crack's zigzag looks like a discharge.
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            // Width tapers to 35% at the far end.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, width * 0.35f));
            line.startColor = line.endColor = colour;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Nothing is drawn until Show sets the positions.
            line.positionCount = 0;
            return line;
        }
    }

    // One crack's drawing: a bright core line, and a wider, fainter halo around it, so the crack reads as a
    // lit streak rather than a painted line.
    internal sealed class Crack
    {
        private const float HaloScale = 2.4f;

        private readonly LineRenderer _core;
        private readonly LineRenderer _halo;
        private readonly Color _coreColour;
        private readonly Color _haloColour;

        public Crack(Transform parent, float width, Color colour)
        {
            // The core is 60% of the way to white and opaque. The halo keeps the colour at 0.7
            // alpha and 2.4 times the width.
            _coreColour = Color.Lerp(colour, Color.white, 0.6f);
            _coreColour.a = 1f;
            _haloColour = colour;
            _haloColour.a = 0.7f;
            _core = EnergyCracks.NewLine(parent, width, _coreColour);
            _halo = EnergyCracks.NewLine(parent, width * HaloScale, _haloColour);
        }

        // `share` is how much of the path is drawn (1 all of it, 0 none), `level` scales the alpha.
        public void Show(List<Vector3> points, float share, float level)
        {
            var count = points.Count;
            // With 10 points and share 0.45, reach is 4.05 and whole is 4, so 6 points are drawn:
            // points 0 to 4 and one 5% of the way from point 4 to 5. Share 1 draws every point as
            // it is, and fewer than 2 points draw nothing.
            var reach = Mathf.Clamp01(share) * (count - 1);
            var whole = Mathf.FloorToInt(reach);
            var drawn = count < 2 || reach <= 0f ? 0 : Mathf.Min(count, whole + 2);
            Set(_core, _coreColour, points, drawn, whole, reach, level);
            Set(_halo, _haloColour, points, drawn, whole, reach, level);
        }

        // The first `count` points of the path, the last of them reaching `reach` of the way along the path's
        // steps (whole) and on to the next one's.
        private static void Set(LineRenderer line, Color colour, List<Vector3> points, int count, int whole,
            float reach, float level)
        {
            line.positionCount = count;
            for (var i = 0; i < count; i++)
            {
                // Only one index ever lies past whole, since at most whole + 2 points are drawn.
                line.SetPosition(i, i <= whole ? points[i]
                    : Vector3.Lerp(points[whole], points[Mathf.Min(whole + 1, points.Count - 1)], reach - whole));
            }
            var lit = colour;
            lit.a *= level;
            var fading = colour;
            fading.a *= level * 0.6f; // the far end burns a little lower
            line.startColor = lit;
            line.endColor = fading;
        }
    }

    // The crackling of a fired portal shell: a handful of new little twisty streaks every few hundredths of a
    // second, each reaching a little way off the shell. They follow the shell, since they're children of it.
    //
    // ``Heading`` is the shell's direction of travel; the streaks lean away from it.
    internal sealed class ShellCrackle : MonoBehaviour
    {
        public Vector3 Heading { get; set; } = Vector3.forward;

        private const int Cracks = 6;
        private const float StartRadius = 0.06f;
        private const float MinLength = 0.14f;
        private const float MaxLength = 0.26f;
        private const float Step = 0.028f;
        private const float Width = 0.022f;
        private const float MinHold = 0.03f;
        private const float MaxHold = 0.05f;

        private readonly List<Crack> _lines = new List<Crack>();
        private readonly List<Vector3> _points = new List<Vector3>();
        private float _next;

        public static ShellCrackle Attach(GameObject shell, Color colour, Vector3 heading)
        {
            // Returns null and adds nothing when PortalEffects.LineMaterial is null, so callers
            // must allow for that.
            if (PortalEffects.LineMaterial == null)
            {
                return null;
            }
            var crackled = shell.AddComponent<ShellCrackle>();
            crackled.Heading = heading;
            for (var i = 0; i < Cracks; i++)
            {
                crackled._lines.Add(new Crack(shell.transform, Width, colour));
            }
            crackled.Reform();
            return crackled;
        }

        private void Update()
        {
            if (Time.time >= _next)
            {
                Reform();
            }
        }

        // New streaks: each starts on a small sphere around the shell and points away from the heading.
        private void Reform()
        {
            // Every 0.03 to 0.05 s the same six Cracks are redrawn along new paths. _points can be
            // shared across them because Show copies the positions into the renderers.
            _next = Time.time + Random.Range(MinHold, MaxHold);
            var heading = Heading.sqrMagnitude > 1e-6f ? Heading.normalized : Vector3.forward;
            foreach (var crack in _lines)
            {
                var dir = Random.onUnitSphere;
                // 70% of the part along the heading is removed, then a pull of 0.35 against the
                // heading is added. A direction straight along the heading ends up at −0.05 of it,
                // pointing back. The vector can never vanish, so normalizing is always defined.
                dir = (dir - heading * (Vector3.Dot(dir, heading) * 0.7f) - heading * 0.35f).normalized;
                // Positions are local to the shell, so each streak starts 0.06 out from its
                // centre.
                EnergyCracks.Wavy(_points, dir * StartRadius, dir, Random.Range(MinLength, MaxLength), Step);
                crack.Show(_points, 1f, Random.Range(0.75f, 1f));
            }
        }
    }

    // A decaying burst of crackles thrown out from one point. Each crackle grows out from the burst's centre,
    // stays drawn and then fades.
    internal sealed class CrackleBurst : MonoBehaviour
    {
        private readonly List<Crack> _lines = new List<Crack>();
        private readonly List<List<Vector3>> _cracks = new List<List<Vector3>>();
        private float _life;
        private float _age;

        public static void Spawn(Vector3 at, Vector3 axis, Color colour, int count,
            float minAngle, float maxAngle, float minLength, float maxLength, float width, float life)
        {
            // Without the material, or with a count of 0 or less, nothing is spawned.
            if (PortalEffects.LineMaterial == null || count <= 0)
            {
                return;
            }
            var go = new GameObject("PortalCrackleBurst");
            // The burst is not parented, so it stays where it was spawned.
            go.transform.position = at;
            var burst = go.AddComponent<CrackleBurst>();
            burst._life = life;
            axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward;
            for (var i = 0; i < count; i++)
            {
                var points = new List<Vector3>();
                var length = Random.Range(minLength, maxLength);
                EnergyCracks.Wavy(points, Vector3.zero, EnergyCracks.OffAxis(axis, minAngle, maxAngle),
                    length, Mathf.Max(0.02f, length / 9f));
                burst._cracks.Add(points);
                // A little width variation, so they don't all read as the same stroke.
                burst._lines.Add(new Crack(go.transform, width * Random.Range(0.8f, 1.2f), colour));
            }
            // At t = 0 share is 0, so nothing shows until the first Update.
            burst.Apply(0f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Life counts as at least 0.01 s, which keeps t finite when life is 0.
            var t = _age / Mathf.Max(0.01f, _life);
            if (t >= 1f)
            {
                // Destroying the burst's object also removes its crack lines, which are its
                // children.
                Destroy(gameObject);
                return;
            }
            Apply(t);
        }

        // t runs 0 (born) to 1 (gone). Each crackle is drawn in full by t = 0.3 and fades out from t = 0.35.
        private void Apply(float t)
        {
            var eased = Mathf.Clamp01(t / 0.3f);
            var share = 1f - (1f - eased) * (1f - eased); // ease-out quad
            // The fade runs from full at t = 0.35 to zero at t = 1. For example, t = 0.675 gives
            // 0.5.
            var level = 1f - Mathf.Clamp01((t - 0.35f) / 0.65f);
            for (var i = 0; i < _lines.Count; i++)
            {
                // A new random factor every frame makes the crackles flicker. _lines and _cracks
                // are filled together, so index i is the same crack in both.
                _lines[i].Show(_cracks[i], share, level * Random.Range(0.75f, 1.0f));
            }
        }
    }
}
