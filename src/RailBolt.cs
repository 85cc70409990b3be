using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun;

internal static class RailBolt
{
    /// <summary>
    /// Bolt speed in metres per second. Travel time is clamped to 0.025–0.07 s, so 10 m takes 0.031
    /// s, 1 m still takes 0.025 s, and 50 m is capped at 0.07 s.
    /// </summary>
    public const float Speed = 320f;
    public const float MinTravel = 0.025f;
    public const float MaxTravel = 0.07f;

    public static float TravelTime(Vector3 from, Vector3 to)
    {
        return Mathf.Clamp(Vector3.Distance(from, to) / Speed, MinTravel, MaxTravel);
    }

    // A round destroyed mid flight never reaches its bolt. Without this the
    // next round from that slot would wait for the lost round's travel time
    // before its bolt started.
    internal static void Clear()
    {
        Arrivals.Clear();
    }

    // Per player and slot: when the latest bolt arrives.
    private static readonly Dictionary<(GameObject player, bool isB), float> Arrivals = new();

    public static void Spawn(bool laser, IList<Vector3> path, Color colour, GameObject ownerPlayer, bool isB)
    {
        // Nothing is drawn without the line material or a path of at least two points.
        if (PortalEffects.LineMaterial == null || path == null || path.Count < 2) return;
        var go = new GameObject(laser ? "LaserRailBolt" : "StormRailBolt");
        Flight flight = laser ? go.AddComponent<LaserBolt>() : go.AddComponent<StormBolt>();
        flight.Begin(path, colour);
        // A later spawn for the same player and slot overwrites the earlier arrival. Shots with no
        // owner record none.
        if (ownerPlayer != null)
            Arrivals[(ownerPlayer, isB)] = Time.time + flight.Travel;
    }

    // Delay so this round's slug arrives together with its bolt.
    public static float TakeDelay(GameObject ownerPlayer, bool isB)
    {
        if (ownerPlayer == null || !Arrivals.TryGetValue((ownerPlayer, isB), out var arrival)) return 0f;
        // Removed once read, so an arrival delays only one landing.
        Arrivals.Remove((ownerPlayer, isB));
        // An arrival already past gives 0, and the wait never exceeds MaxTravel.
        return Mathf.Clamp(arrival - Time.time, 0f, MaxTravel);
    }

    // Runs the action once the delay has passed, or at once if there is none.
    public static void Later(float delay, System.Action action)
    {
        if (delay <= 0f)
        {
            action();
            return;
        }
        var go = new GameObject("RailBoltLater");
        go.AddComponent<Delayed>().Set(delay, action);
    }

    private sealed class Delayed : MonoBehaviour
    {
        private float _left;
        private System.Action _action;

        public void Set(float delay, System.Action action)
        {
            _left = delay;
            _action = action;
        }

        void Update()
        {
            _left -= Time.deltaTime;
            if (_left > 0f) return;
            // Destroy takes effect at frame end, so the action still runs now, and only once. A
            // throwing action is logged instead of escaping Update.
            Destroy(gameObject);
            try
            {
                _action?.Invoke();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Rail bolt landing failed: {e.Message}");
            }
        }
    }

    private abstract class Flight : MonoBehaviour
    {
        protected readonly List<Vector3> Path = new();
        private float[] _along;
        protected float Length;
        protected float Age;
        public float Travel;
        protected Color Colour;
        private Light _light;

        protected abstract float Afterglow { get; }
        protected abstract void Build();
        protected abstract void Draw();

        public void Begin(IList<Vector3> path, Color colour)
        {
            Path.AddRange(path);
            _along = new float[Path.Count];
            // Even indices other than the last follow a jump, so the segment ending there adds no
            // length. For start, entry, exit and end points, 10 m then 5 m apart, _along is 0, 10,
            // 10, 15 and Length is 15.
            for (var i = 1; i < Path.Count; i++)
                _along[i] = _along[i - 1] + (IsJump(i) ? 0f : Vector3.Distance(Path[i - 1], Path[i]));
            Length = _along[Path.Count - 1];
            // This is the same clamp as TravelTime, but it is taken over the route with jumps left
            // out.
            Travel = Mathf.Clamp(Length / Speed, MinTravel, MaxTravel);
            Colour = colour;

            var lightGo = new GameObject("BoltLight");
            lightGo.transform.SetParent(transform, false);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Color.Lerp(colour, Color.white, 0.3f);
            _light.range = 4f;
            _light.shadows = LightShadows.None;

            Build();
            Draw();
        }

        void Update()
        {
            Age += Time.deltaTime;
            // The bolt lives for its flight and then its afterglow: at most 0.07 + 0.22 = 0.29 s
            // for storm.
            if (Age >= Travel + Afterglow)
            {
                Destroy(gameObject);
                return;
            }
            Draw();
        }

        private bool IsJump(int i) => i % 2 == 0 && i < Path.Count - 1;

        // How far along the route the effect has got, in metres.
        protected float HeadDistance => Length * Mathf.Clamp01(Age / Travel);

        // 0 while flying, rising to 1 once gone: what the shot left behind.
        protected float Fade => Age <= Travel ? 0f : Mathf.Clamp01((Age - Travel) / Afterglow);

        // Position `d` metres along the route, with the forward direction.
        // A jump is a zero length segment, so it's stepped over: the bolt
        // reappears past it rather than standing on the near mouth.
        protected Vector3 At(float d, out Vector3 dir)
        {
            var i = 1;
            while (i < Path.Count - 1 && _along[i] < d) i++;
            var a = Path[i - 1];
            var b = Path[i];
            var span = _along[i] - _along[i - 1];
            dir = span > 1e-5f ? (b - a) / span : Vector3.forward;
            return span > 1e-5f ? Vector3.Lerp(a, b, Mathf.Clamp01((d - _along[i - 1]) / span)) : b;
        }

        // The stretches of the route between two distances, one per real segment.
        protected IEnumerable<(Vector3 from, Vector3 to)> Runs(float d0, float d1)
        {
            for (var i = 1; i < Path.Count; i++)
            {
                var a = Mathf.Max(d0, _along[i - 1]);
                var b = Mathf.Min(d1, _along[i]);
                // Jumps and slivers under 0.1 mm give no run.
                if (b - a < 1e-4f) continue;
                // The 1e-5 nudge puts a run's start past a jump ending at a. At(a) alone would
                // return the entry mouth, drawing a line across the gap.
                yield return (At(a + 1e-5f, out _), At(b, out _));
            }
        }

        protected void Shine(Vector3 at, float strength)
        {
            _light.transform.position = at;
            _light.intensity = strength;
            // The light is switched off once its strength falls to 0.01 or less.
            _light.enabled = strength > 0.01f;
        }
    }

    // A short bright piece at the head, hidden when alpha is zero.
    private static void Glow(LineRenderer l, Vector3 at, Vector3 dir, Color colour, float alpha)
    {
        if (alpha <= 0f)
        {
            l.positionCount = 0;
            return;
        }
        l.positionCount = 2;
        l.SetPosition(0, at - dir * 0.08f);
        l.SetPosition(1, at + dir * 0.02f);
        Paint(l, Color.Lerp(colour, Color.white, 0.4f), alpha);
    }

    private static LineRenderer Line(Transform parent, float width)
    {
        var l = Bolts.NewLine(parent, true, width);
        l.sharedMaterial = LiveLines.Solid;
        l.useWorldSpace = true;
        return l;
    }

    private static void Paint(LineRenderer l, Color c, float alpha)
    {
        c.a = alpha;
        l.startColor = c;
        l.endColor = c;
    }

    // Storm - the round itself is a discharge: a jagged bright channel racing
    // down the path with spark forks flying off it, trailing a dimmer kinked
    // afterglow that hangs where the round has been.
    //
    // The channel and its halo are drawn per run of the route - one line per
    // real segment. Stretched over the whole path a jump would show through
    // as a straight line across open space.
    private sealed class StormBolt : Flight
    {
        private const float Redraw = 0.02f;

        private readonly List<LineRenderer> _channel = new();
        private readonly List<LineRenderer> _halo = new();
        private readonly List<LineRenderer> _forks = new();
        private readonly List<LineRenderer> _head = new();
        private LineRenderer _glow;
        private float _next = -1f;
        private bool _dark;

        protected override float Afterglow => 0.22f;

        protected override void Build()
        {
            // There is one channel and one halo per path segment, jumps included, so there are
            // always enough lines for the real runs.
            for (var i = 0; i < Path.Count - 1; i++)
            {
                _halo.Add(Line(transform, 0.16f));
                _channel.Add(Line(transform, 0.045f));
            }
            for (var i = 0; i < 6; i++) _forks.Add(Line(transform, 0.02f));
            for (var i = 0; i < 5; i++) _head.Add(Line(transform, 0.03f));

            // Fixed widths, set once rather than remapping every redraw.
            foreach (var c in _channel) c.widthCurve = AnimationCurve.Constant(0f, 1f, 0.045f);
            foreach (var h in _halo) h.widthCurve = AnimationCurve.Constant(0f, 1f, 0.16f);
            _glow = Line(transform, 0.45f);
            _glow.widthCurve = AnimationCurve.Constant(0f, 1f, 0.45f);
            _glow.numCapVertices = 10;
        }

        protected override void Draw()
        {
            var gone = Fade;
            var head = HeadDistance;
            var flying = Age <= Travel;

            // The discharge re-forms on its own short clock, not every frame.
            if (Age >= _next)
            {
                // The next reshape comes 0.014–0.026 s later. _next starts at -1, so the first
                // Draw, from Begin, shapes at once.
                _next = Age + Redraw * Random.Range(0.7f, 1.3f);
                // Only the afterglow flickers dark, with a 30% chance at each reshape.
                _dark = !flying && Random.value < 0.3f;
                Shape(head, flying);
            }

            // Alpha falls with the square of the time gone: halfway through the afterglow it is
            // 0.75. A dark flicker holds it at 0.12.
            var alpha = _dark ? 0.12f : 1f - gone * gone;
            // The width shrinks to 35% over the afterglow.
            var width = flying ? 1f : Mathf.Lerp(1f, 0.35f, gone);
            foreach (var c in _channel)
            {
                Paint(c, Color.Lerp(Colour, Color.white, 0.7f), alpha);
                c.widthMultiplier = width;
            }
            foreach (var h in _halo)
            {
                Paint(h, Colour, alpha * 0.4f);
                h.widthMultiplier = width;
            }
            foreach (var f in _forks) Bolts.Colour(f, Colour, alpha * 0.85f);
            foreach (var h in _head) Bolts.Colour(h, Colour, flying ? 1f : 0f);

            var at = At(head, out _);
            Shine(at, (flying ? 2.5f : 2f * (1f - gone)) * (_dark ? 0.15f : 1f));
            Glow(_glow, at, FwdOf(head), Colour, flying ? 0.5f : 0f);
        }

        private Vector3 FwdOf(float head)
        {
            _ = At(head, out var fwd);
            return fwd;
        }

        private void Shape(float head, bool flying)
        {
            // Each path segment is its own run, so a jump leaves a gap rather
            // than being spanned by a straight line. The unused lines are
            // emptied so last frame's run can't linger after the path changes.
            var k = 0;
            foreach (var (from, to) in Runs(0f, head))
            {
                if (k >= _channel.Count) break;
                // There is about one kink every 0.35 m, within 2 to 60 segments: a 3 m run gets 9.
                var n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 0.35f), 2, 60);
                Jagged(_channel[k], from, to, n, 0.12f);
                Follow(_halo[k], _channel[k]);
                k++;
            }
            for (; k < _channel.Count; k++)
            {
                _channel[k].positionCount = 0;
                _halo[k].positionCount = 0;
            }

            // Spark forks: short branches kicking off the channel at points
            // along it, each with its own bend.
            foreach (var fork in _forks)
            {
                // Emptied channels can be picked here. The count check below then leaves the fork
                // empty.
                var parent = _channel[Random.Range(0, _channel.Count)];
                if (parent.positionCount < 3 || Random.value < 0.3f) { fork.positionCount = 0; continue; }
                // The upper bound is exclusive, so i runs from 1 to count-2 and both neighbours
                // exist.
                var i = Random.Range(1, parent.positionCount - 1);
                var at = parent.GetPosition(i);
                var along = parent.GetPosition(i + 1) - parent.GetPosition(i - 1);
                var dir = (along.normalized * Random.Range(0.2f, 0.7f) + Random.onUnitSphere);
                var offset = dir.normalized * Random.Range(0.3f, 0.9f);
                Bolts.Jagged(fork, at, at + offset, 5, 0.3f);
            }

            // Sparks off the tip while it flies.
            var tip = At(head, out var fwd);
            foreach (var part in _head)
            {
                if (!flying) { part.positionCount = 0; continue; }
                var skew = fwd * Random.Range(-0.2f, 0.8f) + Random.onUnitSphere;
                var offset = skew.normalized * Random.Range(0.15f, 0.4f);
                Bolts.Jagged(part, tip, tip + offset, 4, 0.35f);
            }
        }

        private static void Jagged(LineRenderer l, Vector3 a, Vector3 b, int segments, float kink)
        {
            var span = b - a;
            var fwd = span.normalized;
            // Up is swapped for right when the run is near vertical, where the cross product with
            // up would collapse towards zero.
            var right = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var up = Vector3.Cross(fwd, right);
            l.positionCount = segments + 1;
            for (var i = 0; i <= segments; i++)
            {
                var t = (float)i / segments;
                var p = a + span * t;
                if (i > 0 && i < segments)
                {
                    // The offset tapers to zero at both ends, so the line stays on a and b. With
                    // 10 segments the first inner point gets half the kink and the rest get the
                    // full kink.
                    var off = kink * Mathf.Min(1f, Mathf.Min(t, 1f - t) * segments * 0.5f);
                    p += right * Random.Range(-off, off) + up * Random.Range(-off, off);
                }
                l.SetPosition(i, p);
            }
        }

        // The halo copies the channel rather than being drawn on its own.
        private static void Follow(LineRenderer copy, LineRenderer of)
        {
            copy.positionCount = of.positionCount;
            for (var i = 0; i < of.positionCount; i++) copy.SetPosition(i, of.GetPosition(i));
        }
    }

    // Laser - the round as a beam: a hot core running the route, a wider
    // faint glow about it, and a brighter glow at the tip itself.
    private sealed class LaserBolt : Flight
    {
        private const float SlugLength = 2.2f;

        private readonly List<LineRenderer> _trail = new();
        private LineRenderer _core;
        private LineRenderer _glow;
        private LineRenderer _tipGlow;

        protected override float Afterglow => 0.28f;

        protected override void Build()
        {
            // As with storm, there is one trail line per path segment, jumps included.
            for (var i = 0; i < Path.Count - 1; i++) _trail.Add(Line(transform, 0.014f));
            foreach (var t in _trail) t.widthCurve = AnimationCurve.Constant(0f, 1f, 0.014f);

            _glow = Line(transform, 0.13f);
            _core = Line(transform, 0.045f);
            _tipGlow = Line(transform, 0.3f);
            // The core and glow widen from the back toward the tip and narrow slightly at it.
            _core.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.005f), new Keyframe(0.85f, 0.045f), new Keyframe(1f, 0.04f));
            _glow.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.01f), new Keyframe(0.85f, 0.13f), new Keyframe(1f, 0.11f));
            _tipGlow.widthCurve = AnimationCurve.Constant(0f, 1f, 0.3f);
            _tipGlow.numCapVertices = 10;
        }

        protected override void Draw()
        {
            var gone = Fade;
            var head = HeadDistance;
            var flying = Age <= Travel;

            // The spent length vanishes behind the tip, run by run - each
            // segment of the path apart, so a jump is a break in the beam
            // rather than a line across the gap.
            var k = 0;
            foreach (var (from, to) in Runs(0f, head))
            {
                if (k >= _trail.Count) break;
                _trail[k].positionCount = 2;
                _trail[k].SetPosition(0, from);
                _trail[k].SetPosition(1, to);
                // The spent trail thins and fades together over the afterglow.
                _trail[k].widthMultiplier = 1f - gone;
                Paint(_trail[k], Color.Lerp(Colour, Color.white, 0.35f), 0.75f * (1f - gone));
                k++;
            }
            for (; k < _trail.Count; k++) _trail[k].positionCount = 0;

            var tip = At(head, out var fwd);
            if (flying)
            {
                // The back is put on the tip's own line, so where the piece
                // spans a jump the beam isn't drawn straight through whatever
                // is between.
                var from = At(Mathf.Max(0f, head - SlugLength), out _);
                // When the back isn't at least 0.01 m behind the tip along its heading, as at head
                // 0 where the two coincide, a 0.05 m stub keeps the beam showing.
                from = Vector3.Dot(tip - from, fwd) < 0.01f ? tip - fwd * 0.05f : tip - fwd * Vector3.Dot(tip - from, fwd);
                foreach (var b in new[] { _core, _glow })
                {
                    b.positionCount = 2;
                    b.SetPosition(0, from);
                    b.SetPosition(1, tip);
                }
                _tipGlow.positionCount = 2;
                _tipGlow.SetPosition(0, tip - fwd * 0.12f);
                _tipGlow.SetPosition(1, tip + fwd * 0.04f);
                Paint(_core, Color.Lerp(Colour, Color.white, 0.85f), 1f);
                Paint(_glow, Colour, 0.55f);
                Paint(_tipGlow, Colour, 0.35f);
            }
            else
            {
                _core.positionCount = 0;
                _glow.positionCount = 0;
                _tipGlow.positionCount = 0;
            }
            // After flight the light fades from 1.5 to 0 over the afterglow.
            Shine(tip, flying ? 2.5f : 1.5f * (1f - gone));
        }
    }
}
