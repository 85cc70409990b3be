using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>The crack effect where a shot opens a portal: cracks run from the hit point out to the edge
    /// and past it, a rim band and a blaze flash up, then the cracks cool off.</summary>
    internal sealed class PortalImpact
    {
        const float Burst = 0.015f, Grow = 0.03f;
        const float ToEdgeFrom = 0.055f, ToEdgeTo = 0.075f;
        const float RipFrom = 0.072f, RipTo = 0.10f;
        const float SurgeFrom = 0.075f, SurgeTo = 0.105f, GlareTo = 0.13f, CoolTo = 0.15f;
        const float BlazeFrom = 0.08f, BlazeFull = 0.12f, BlazeOut = 0.2f, BlazeGone = 0.32f;
        const float StarFade = 0.09f, StarGone = 0.14f;
        const float DieFrom = 0.15f, DieTo = 0.32f, CalmFrom = 0.2f, CalmTo = 0.34f;

        public const float OpenAt = 0.1f;

        public const float Length = 0.36f;

        const float MineLag = 0.21000001f;

        const float Reach = 1.4f;
        const float CornerStays = 0f;
        const float ImpactRun = 0.7f;

        readonly Transform _holder;
        readonly Color _colour;
        readonly Vector2[] _edge;
        readonly Func<Vector2, bool> _inside;
        readonly Func<Vector2, float, Vector3> _place;
        readonly Func<Vector2, bool> _onSurface;
        readonly System.Random _rnd;
        readonly float _born;
        readonly Vector2 _hit;
        readonly Vector2[] _star, _starGlow;
        Mesh _cracksMesh, _blazeMesh;
        Material _material;
        bool _flashed, _done;
        static bool _logged;
        float _crossing;

        /// <summary>How far the opening has settled, 0 closed … 1 fully open.</summary>
        public static float Settled(float since, bool mine = false)
        {
            // Each window is the one in which the rim band calms in its Draw pass, so the opening
            // settles as the rim goes.
            return mine ? Ramp(since, 0.41000003f, 0.55f) : Ramp(since, CalmFrom, CalmTo);
        }

        readonly List<Line> _inner = new List<Line>(), _impactForks = new List<Line>(), _outer = new List<Line>();
        readonly List<int> _exits = new List<int>();
        readonly List<Vector3> _v = new List<Vector3>(), _bv = new List<Vector3>();
        readonly List<Color> _c = new List<Color>(), _bc = new List<Color>();
        readonly List<int> _t = new List<int>(), _bt = new List<int>();

        /// <summary>The mine reveal front this frame; nothing of a mine is drawn past it. A shot's is
        /// unbounded.</summary>
        float _front = float.MaxValue;

        readonly float _chamfer;
        readonly bool _round;
        readonly PortalDims _dims;
        readonly float _end;

        public PortalImpact(Transform holder, Color colour, Vector2[] edge, Func<Vector2, bool> inside,
            Func<Vector2, float, Vector3> place, Func<Vector2, bool> onSurface, System.Random rnd, float born,
            PortalDims dims)
        {
            _chamfer = dims.Chamfer;
            _round = dims.Round;
            _dims = dims;
            _holder = holder; _colour = colour; _edge = edge;
            _inside = inside; _place = place; _onSurface = onSurface;
            _rnd = rnd; _born = born;
            float w = dims.HalfWidth, h = dims.HalfHeight;
            // A shot's hit point sits above the centre by 0.2 of the half height, at most 0.25.
            // With h = 1 that is 0.2.
            _hit = _round ? Vector2.zero : new Vector2(0f, Mathf.Min(0.25f, h * 0.2f));
            _end = _round ? 0.71000004f : Length;
            _star = Star(0.07f, 0.2f);
            _starGlow = Star(0.12f, 0.34f);
            Plan(w, h);
            Build();
            // The flag is static, so only the first impact of the process logs its counts.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo($"Portal impact: {_inner.Count} cracks to the edge, {_outer.Count} past it, {_exits.Count} edge crossings (logged once)");
            }
        }

        float R(float lo, float hi) => lo + (float)_rnd.NextDouble() * (hi - lo);
        static float Ramp(float t, float from, float to) => Mathf.Clamp01((t - from) / (to - from));
        /// <summary>
        /// Cubic ease-out: 0.5 gives 0.875.
        /// </summary>
        static float Ease(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); }
        /// <summary>Counter-clockwise, degrees.</summary>
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        Vector2[] Star(float r0, float r1)
        {
            var pts = new Vector2[14];
            for (int i = 0; i < pts.Length; i++)
            {
                float angle = 2f * Mathf.PI * (i + R(-0.25f, 0.25f)) / pts.Length;
                // Even points are long spikes (r1 ±30%) and odd ones short notches (r0 ±20%). Each
                // angle is jittered by up to a quarter slot, so the order around the star holds.
                float r = i % 2 == 0 ? r1 * R(0.7f, 1.3f) : r0 * R(0.8f, 1.2f);
                pts[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
            }
            return pts;
        }

        /// <summary>The crack field. Fissures leave the hit point toward the corners (on the chamfer line)
        /// and a few points on the walls, and bend on the way. The inner part is run out to the edge; the
        /// outer part is only kept where it stays on the surface.</summary>
        void Plan(float a, float b)
        {
            // Corner targets sit half a chamfer in from both sides, on the chamfer line and not in
            // the cut-off corner.
            float e = _chamfer * 0.5f;
            var targets = _round
                ? new List<(Vector2 at, bool corner)>
                {
                    (OnShape(-45f + R(-12f, 12f)), true),
                    (OnShape(45f + R(-12f, 12f)), true),
                    (OnShape(135f + R(-12f, 12f)), true),
                    (OnShape(225f + R(-12f, 12f)), true),
                    (OnShape(180f + R(10f, 35f)), false),
                    (OnShape(R(-35f, -10f)), false),
                    (OnShape(270f + R(-20f, 20f)), false),
                }
                : new List<(Vector2 at, bool corner)>
                {
                    (new Vector2(a - e, -b + e), true),
                    (new Vector2(a - e, b - e), true),
                    (new Vector2(-a + e, b - e), true),
                    (new Vector2(-a + e, -b + e), true),
                    (new Vector2(-a, R(-0.5f, -0.15f) * b), false),
                    (new Vector2(a, R(-0.6f, -0.2f) * b), false),
                    (new Vector2(R(-0.4f, 0.4f) * a, -b), false),
                };
            // Sorting by angle around the hit point makes target i take the i-th even slot below,
            // so the headings keep the targets' order and cracks don't cross near the start.
            targets.Sort((p, q) => Angle(p.at).CompareTo(Angle(q.at)));
            float phase = R(0f, 2f * Mathf.PI);
            for (int i = 0; i < targets.Count; i++)
            {
                var (at, corner) = targets[i];
                float aim = Angle(at), even = phase + 2f * Mathf.PI * i / targets.Count;
                // Wraps the gap between the even slot and the aim into −π…π, then keeps 75% of it,
                // so the heading is mostly evenly spread and partly aimed. With aim 0 and slot 0.4
                // rad, the heading is 0.3 rad.
                even = aim + Mathf.Atan2(Mathf.Sin(even - aim), Mathf.Cos(even - aim)) * 0.75f;
                var dir = new Vector2(Mathf.Cos(even), Mathf.Sin(even));
                // Trunks start 0.1 out from the hit point. Corner cracks overrun their target by
                // 0.9–1.3, wall cracks by 0.5–0.9.
                var trunk = CrackTo(_hit + dir * 0.1f, dir, at, corner ? R(0.9f, 1.3f) : R(0.5f, 0.9f));
                // FindIndex gives −1 if the trunk never leaves the portal and 0 if it starts
                // outside. Both skip this target, so fewer than seven cracks can result.
                int exit = trunk.FindIndex(p => !_inside(p));
                if (exit < 1) continue;
                // The range takes exit + 1 points, so the inner line ends on the first point
                // outside. The outer line starts on that same point, so the two join.
                var inner = new Line { P = trunk.GetRange(0, exit + 1), W0 = 0.04f, W1 = 0.03f };
                inner.Measure();
                _inner.Add(inner);
                int where = 0;
                while (where + 1 < inner.P.Count && inner.Along[where + 1] <= 0.56f) where++;
                if (where >= 2) _impactForks.Add(Fork(inner.P, 1 + _rnd.Next(where - 1),
                    0.2f * R(0.5f, 1f), 0.018f, 0.006f));
                _exits.Add(NearestEdge(trunk[exit]));
                // Set before the Lichtenberg calls below, which read _crossing, so each branch
                // carries the crossing of its own trunk. It is overwritten by the next trunk.
                _crossing = trunk[exit].magnitude;
                var outer = new Line { W0 = 0.05f, W1 = 0.014f, Corner = corner, Cross = _crossing };
                for (int j = exit; j < trunk.Count && _onSurface(trunk[j]); j++) outer.P.Add(trunk[j]);
                // Measure needs at least two points. A single point means the trunk left the
                // surface as soon as it crossed the edge.
                if (outer.P.Count < 2) continue;
                outer.Measure();
                _outer.Add(outer);
                if (outer.P.Count < 3) continue;
                int branches = 1 + _rnd.Next(2);
                for (int k = 0; k < branches; k++)
                {
                    int at2 = 1 + _rnd.Next(outer.P.Count - 2);
                    var heading = (outer.P[Mathf.Min(at2 + 1, outer.P.Count - 1)] - outer.P[at2 - 1]).normalized;
                    Lichtenberg(outer.P[at2],
                        Rotate(heading, (R(0f, 1f) < 0.5f ? -1f : 1f) * R(25f, 55f)),
                        (outer.Length - outer.Along[at2]) * R(0.5f, 0.8f) + 0.05f, 0.03f, 1, outer.Along[at2]);
                }
            }
            // Sorted so that neighbouring entries are neighbouring crossings along the outline.
            // Two trunks nearest the same outline point give equal entries, and their arc has one
            // point.
            _exits.Sort();
        }

        Vector2 OnShape(float degrees) =>
            new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad))
            * _dims.RadiusAt(degrees * Mathf.Deg2Rad);

        float Angle(Vector2 p) => Mathf.Atan2(p.y - _hit.y, p.x - _hit.x);

        int NearestEdge(Vector2 p)
        {
            // On a tie the first index wins. An empty outline returns 0.
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < _edge.Length; i++)
            {
                float d = (_edge[i] - p).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>An inner trunk. It leaves on the heading the caller picked, turns more and more toward
        /// the target as it runs, then goes on past the target until it is `extra` farther along, so the
        /// crack reaches past the edge instead of stopping short of it.</summary>
        List<Vector2> CrackTo(Vector2 start, Vector2 d0, Vector2 target, float extra)
        {
            var pts = new List<Vector2> { start };
            var p = start;
            var d = d0.normalized;
            float run = 0f, clipAt = -1f;
            while (run < 6f)
            {
                var to = target - p;
                // clipAt records the run at which the crack comes within 0.08 of its
                // target. Steering stops there, and the crack goes on for `extra` more. The 6-unit
                // cap ends a crack that never gets close.
                if (clipAt < 0f && to.magnitude < 0.08f) clipAt = run;
                if (clipAt >= 0f && run > clipAt + extra) break;
                if (clipAt < 0f)
                {
                    // Pull rises from 0 to 0.55 over the first 0.5 of run. At run 0.25 it is
                    // 0.275, so the crack leaves on its own heading and bends toward the target
                    // later.
                    float pull = Mathf.Min(0.55f, run / 0.5f * 0.55f);
                    d = (d * (1f - pull) + to.normalized * pull).normalized;
                }
                d = Rotate(d, R(-22f, 22f));
                if (R(0f, 1f) < 0.08f) d = Rotate(d, (R(0f, 1f) < 0.5f ? -1f : 1f) * R(45f, 70f));
                // Never back on itself on the way to the target.
                if (clipAt < 0f && Vector2.Dot(d, to.normalized) < 0f) d = (d + to.normalized).normalized;
                float step = 0.05f * R(0.7f, 1.3f);
                p += d * step;
                run += step;
                pts.Add(p);
            }
            return pts;
        }

        /// <summary>A wandering crack of a given run, kinking now and then but never turning back on its
        /// first heading; it stops where it leaves both the portal and the surface.</summary>
        List<Vector2> Crack(Vector2 start, Vector2 direction, float run, float step, float wander, float kink)
        {
            var pts = new List<Vector2> { start };
            var p = start;
            var d = direction.normalized;
            var first = d;
            float done = 0f;
            while (done < run)
            {
                d = Rotate(d, R(-wander, wander));
                if (R(0f, 1f) < kink) d = Rotate(d, (R(0f, 1f) < 0.5f ? -1f : 1f) * R(55f, 85f));
                // Heads back toward the first direction whenever the crack turns past about 78°
                // from it.
                if (Vector2.Dot(d, first) < 0.2f) d = (d + first * 1.2f).normalized;
                float s = step * R(0.7f, 1.3f);
                p += d * s;
                done += s;
                // The point that leaves both is dropped, so every kept point is inside or on the
                // surface.
                if (!_inside(p) && !_onSurface(p)) break;
                pts.Add(p);
            }
            return pts;
        }

        /// <summary>A fork off an inner trunk, at a wide angle to it.</summary>
        Line Fork(List<Vector2> trunk, int at, float run, float w0, float w1)
        {
            var heading = (trunk[Mathf.Min(at + 1, trunk.Count - 1)] - trunk[at - 1]).normalized;
            var opp = Rotate(heading, (R(0f, 1f) < 0.5f ? -1f : 1f) * R(35f, 75f));
            var line = new Line {
                P = Crack(trunk[at], opp, run, 0.045f, 30f, 0.12f), W0 = w0, W1 = w1 };
            line.Measure();
            return line;
        }

        void Lichtenberg(Vector2 start, Vector2 d, float run, float width, int depth, float dist0)
        {
            var line = new Line { P = Crack(start, d, run, 0.045f, 32f, 0.12f),
                W0 = width, W1 = width * 0.3f, Depth = depth, Dist0 = dist0, Cross = _crossing };
            // Crack can return only its start point when the first step leaves both the portal and
            // the surface.
            if (line.P.Count < 2) return;
            line.Measure();
            _outer.Add(line);
            // The recursion stops at depth 2. Three points are needed so a root has a neighbour on
            // each side.
            if (depth >= 2 || line.P.Count < 3) return;
            int n = 1 + _rnd.Next(2);
            for (int i = 0; i < n; i++)
            {
                int at = 1 + _rnd.Next(line.P.Count - 2);
                var heading = (line.P[Mathf.Min(at + 1, line.P.Count - 1)] - line.P[at - 1]).normalized;
                var opp = Rotate(heading, (R(0f, 1f) < 0.5f ? -1f : 1f) * R(25f, 60f));
                // The child runs 50–85% of what is left of the parent past its root, plus 0.04.
                // Its width falls with how far along the root sits. Width 0.03 at half the length
                // gives 0.03 × 0.7 × 0.65 ≈ 0.0137.
                Lichtenberg(line.P[at], opp, (run - line.Along[at]) * R(0.5f, 0.85f) + 0.04f,
                    width * (1f - line.Along[at] / Mathf.Max(line.Length, 1e-4f) * 0.6f) * 0.65f, depth + 1, dist0 + line.Along[at]);
            }
        }

        void Build()
        {
            // Both parts share this one material. Sorting order 5 puts the blaze under the cracks
            // at 6.
            _material = new Material(PortalVisuals.Shader) { name = "PortalImpactBlaze", color = Color.white };
            _cracksMesh = NewPart("ImpactCracks", _material, 6);
            _blazeMesh = NewPart("ImpactBlaze", _material, 5);
        }

        Mesh NewPart(string name, Material material, int order)
        {
            var part = new GameObject(name) { layer = _holder.gameObject.layer };
            part.transform.SetParent(_holder, false);
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sortingOrder = order;
            return mesh;
        }

        public void Destroy()
        {
            if (_cracksMesh != null) UnityEngine.Object.Destroy(_cracksMesh);
            if (_blazeMesh != null) UnityEngine.Object.Destroy(_blazeMesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }

        public void Tick()
        {
            if (_done) return;
            float t = Time.time - _born;
            // The frame that reaches _end still draws, with t held at _end. Later ticks return
            // early, so the meshes keep that last frame.
            if (t >= _end) _done = true;
            // Fires once. A frame step that jumps the whole window from SurgeFrom to GlareTo
            // (0.055) gives no flash.
            if (!_flashed && t >= SurgeFrom && t < GlareTo)
            {
                // One flash of light on the wall and in the room, white with the portal's hue beneath it.
                _flashed = true;
                PortalEffects.Flash(_holder.TransformPoint(new Vector3(0f, 0f, 0.4f)),
                    Color.Lerp(_colour, Color.white, 0.5f), 5f, 9f, BlazeFull);
            }
            Draw(Mathf.Min(t, _end));
        }

        /// <summary>Three passes: the star and inner cracks from the hit point, the rim band and blaze once
        /// the cracks reach the edge, and the outer cracks past the edge, which grow and then cool off.</summary>
        void Draw(float t)
        {
            // Both meshes are rebuilt from scratch every frame.
            _v.Clear(); _c.Clear(); _t.Clear(); _bv.Clear(); _bc.Clear(); _bt.Clear();
            if (_round)
            {
                DrawMine(t);
                return;
            }
            // A shot's front is reset to unbounded every frame, so the shared edge and blaze code
            // clips nothing.
            _front = float.MaxValue;

            // An irregular flicker, not a sine, that settles after a while.
            float flicker = t < 0.32f ? 0.75f + 0.25f * Mathf.PerlinNoise(t * 90f, 0.30f) : 1f;
            // Holds 0.85 before 0.07, jumps to 1.0, then eases to 0.8 between SurgeTo and GlareTo.
            float eased = t >= 0.07f ? 0.8f + 0.2f * (1f - Ramp(t, SurgeTo, GlareTo)) : 0.85f;
            // The white mix falls from 0.95 to 0.1 between SurgeTo (0.105) and 0.15.
            float whiteMix = 0.95f - 0.85f * Ramp(t, SurgeTo, CoolTo);
            float born = Ease(t / Burst), grow = Ease(t / Grow);
            float ahead = Ease(Ramp(t, ToEdgeFrom, ToEdgeTo));
            if (Ramp(t, StarFade, StarGone) < 1f)
            {
                // The star grows with the burst and fades out.
                float bigger = 0.4f + 0.6f * born, fades = 1f - Ramp(t, StarFade, StarGone);
                Fan(_starGlow, bigger, Hot(0.5f, 0.6f * fades, 0.5f * fades), 0.0045f);
                Fan(_star, bigger, Hot(0.95f, fades, fades), 0.005f);
                float glow = Mathf.Max(0.6f, eased) * flicker * fades,
                    heat = Mathf.Max(0.85f, whiteMix);
                foreach (var line in _inner)
                {
                    float keep = Mathf.Min(1f, ImpactRun / line.Length);
                    Strip(line, (grow * keep + (1f - keep) * ahead) * line.Length, line.W0, line.W1, heat, glow);
                }
                foreach (var line in _impactForks)
                    Strip(line, grow * line.Length, line.W0, line.W1, heat, glow);
            }
            // The rim band runs along the edge from each crossing, halfway to the next.
            float rip = Ease(Ramp(t, RipFrom, RipTo)), calm = Ease(Ramp(t, CalmFrom, CalmTo));
            if (rip > 0f && calm < 1f && _exits.Count > 0)
            {
                int n = _edge.Length;
                float width = Mathf.Lerp(0.05f, 0.016f, calm), heat = Mathf.Max(eased, 0.5f) * flicker * (1f - calm);
                for (int i = 0; i < _exits.Count; i++)
                {
                    int from = _exits[i];
                    // The last crossing pairs with the first one plus n, so its arc runs across
                    // the index seam. EdgeArc wraps the indices back into range.
                    int to = i + 1 < _exits.Count ? _exits[i + 1] : _exits[0] + n;
                    // Each end covers half the gap scaled by rip, plus one point. With a gap of 20
                    // and rip 0.5 that is 6 points from each end. At rip 1 the two arcs meet at
                    // the middle.
                    int count = Mathf.CeilToInt((to - from) / 2f * rip) + 1;
                    EdgeArc(from, 1, count, width, Mathf.Max(whiteMix, 0.6f), heat, calm);
                    EdgeArc(to, -1, count, width, Mathf.Max(whiteMix, 0.6f), heat, calm);
                }
                // Rises from 0.07 to BlazeFull with the rim band, then fades from BlazeOut to
                // BlazeGone.
                float bleach = Mathf.Max(Ramp(t, 0.07f, BlazeFull) * rip, 0f) * (1f - Ramp(t, BlazeOut, BlazeGone));
                if (bleach > 0.01f) Blaze(bleach);
            }
            // The outer cracks grow past the edge and shrink back as they cool.
            float surge = Ease(Ramp(t, SurgeFrom, SurgeTo));
            float cooling = Ease(Ramp(t, DieFrom, DieTo));
            // The outer reach grows to Reach (1.4) by SurgeTo and shrinks back to 0 between
            // DieFrom and DieTo.
            float depth = Reach * surge * (1f - cooling);
            foreach (var line in _outer)
            {
                // Subtracting Dist0 hides a branch until the shown depth passes the point on its
                // parent where it roots.
                float shown = (line.Corner && surge >= 1f ? Mathf.Max(depth, CornerStays) : depth) - line.Dist0;
                if (shown <= 0.005f) continue;
                float width = line.Corner ? line.W0 * (1f - 0.5f * cooling) : line.W0,
                    level = eased * flicker * (line.Depth == 0 ? 1f : line.Depth == 1 ? 0.8f : 0.6f);
                Strip(line, shown, width, line.W1, whiteMix, level);
            }
            Fill(_cracksMesh, _v, _c, _t);
            Fill(_blazeMesh, _bv, _bc, _bt);
        }

        /// <summary>The round (mine) variant: everything is clipped to the reveal front, and each outer
        /// crack starts once the front has reached the point where it crosses the edge.</summary>
        void DrawMine(float t)
        {
            float fullRadius = _dims.HalfWidth;
            _front = MineReveal.Front(t, fullRadius);
            float flicker = t < 0.53f ? 0.75f + 0.25f * Mathf.PerlinNoise(t * 90f, 0.30f) : 1f;
            float born = Ease(t / Burst);

            float bleach = Ramp(t, 0.3f, 0.35f);
            if (bleach < 1f)
            {
                float bigger = 0.4f + 0.6f * born, fades = 1f - bleach;
                Fan(_starGlow, bigger, Hot(0.5f, 0.6f * fades, 0.5f * fades), 0.0045f);
                Fan(_star, bigger, Hot(0.95f, fades, fades), 0.005f);
                foreach (var line in _inner)
                    Strip(line, Within(line, _front), line.W0, line.W1, 0.9f, flicker * fades);
                foreach (var line in _impactForks)
                    Strip(line, Within(line, _front), line.W0, line.W1, 0.9f, flicker * fades);
            }

            float rip = Ease(Ramp(t, 0.41000003f, 0.55f));
            if (rip < 1f)
            {
                float whiteMix = 0.95f - 0.85f * Ramp(t, 0.175f, 0.4f);
                float width = Mathf.Lerp(0.06f, 0.016f, rip), heat = flicker * (1f - rip);
                // _edge.Length + 1 points from index 0 repeat the first point, which closes the
                // ring.
                EdgeArc(0, 1, _edge.Length + 1, width, Mathf.Max(whiteMix, 0.6f), heat, rip);
                float blaze = Ramp(t, 0f, 0.04f) * (1f - Ramp(t, 0.41000003f, 0.53f));
                if (blaze > 0.01f) Blaze(blaze);
            }

            foreach (var line in _outer)
            {
                // Starts only once the reveal front has reached where the crack crosses the edge.
                float local = t - MineReveal.ReachedAt(line.Cross, fullRadius) + 0.1f;
                if (local < SurgeFrom) continue;
                float surge = Ease(Ramp(local, SurgeFrom, SurgeTo)),
                    cooling = Ease(Ramp(local, DieFrom, DieTo));
                float depth = Reach * surge * (1f - cooling);
                float shown = (line.Corner && surge >= 1f ? Mathf.Max(depth, CornerStays) : depth) - line.Dist0;
                if (shown <= 0.005f) continue;
                float width = line.Corner ? line.W0 * (1f - 0.5f * cooling) : line.W0,
                    lift = 0.8f + 0.2f * (1f - Ramp(local, SurgeTo, GlareTo)),
                    relax = 0.95f - 0.85f * Ramp(local, SurgeTo, CoolTo),
                    level = lift * flicker * (line.Depth == 0 ? 1f : line.Depth == 1 ? 0.8f : 0.6f);
                Strip(line, shown, width, line.W1, relax, level);
            }
            Fill(_cracksMesh, _v, _c, _t);
            Fill(_blazeMesh, _bv, _bc, _bt);
        }

        /// <summary>The along-distance where a line first crosses the front, else its whole length.</summary>
        static float Within(Line l, float front)
        {
            // P[0] is never tested against the front. If P[1] is already past it, the cut falls
            // between P[0] and P[1], down to 0.
            for (int i = 1; i < l.P.Count; i++)
            {
                float here = l.P[i].magnitude;
                if (here <= front) continue;
                var before = l.P[i - 1].magnitude;
                // When the line does not move outward on this segment, it is cut at the earlier
                // point, and the division by zero is avoided.
                float f = here > before ? Mathf.Clamp01((front - before) / (here - before)) : 0f;
                return l.Along[i - 1] + f * (l.Along[i] - l.Along[i - 1]);
            }
            return l.Length;
        }

        static void Fill(Mesh mesh, List<Vector3> v, List<Color> c, List<int> t)
        {
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>The portal's colour toward white, at a given alpha.</summary>
        Color Hot(float k, float brightness, float alpha)
        {
            var hot = Color.Lerp(_colour, Color.white, k);
            hot.a = Mathf.Clamp01(alpha * brightness);
            return hot;
        }

        /// <summary>Inside the portal a point lies just in front of it; outside it is placed on the surface.</summary>
        Vector3 At(Vector2 p, float above)
        {
            // Inside points stay in the holder's plane, 0.004 in front. Outside points go through
            // _place at 0.002, so the outside surface and the inside each get their own lift.
            return _inside(p) ? new Vector3(p.x, p.y, 0.004f + above) : _place(p, 0.002f + above);
        }

        /// <summary>A band along a line up to `shown`, tapering toward the growing tip, with a wider soft band behind the core.</summary>
        void Strip(Line l, float shown, float w0, float w1, float white, float level)
        {
            if (shown <= 0f || l.P.Count < 2) return;
            shown = Mathf.Min(shown, l.Length);
            var pts = new List<Vector2>(l.P.Count);
            var widths = new List<float>(l.P.Count);
            for (int i = 0; i < l.P.Count; i++)
            {
                // Along[0] is 0 and shown is above 0 here, so this branch never runs at i = 0, and
                // i − 1 is always valid.
                if (l.Along[i] >= shown)
                {
                    float f = (shown - l.Along[i - 1]) / Mathf.Max(l.Along[i] - l.Along[i - 1], 1e-5f);
                    pts.Add(Vector2.Lerp(l.P[i - 1], l.P[i], f));
                    widths.Add(0f);
                    break;
                }
                pts.Add(l.P[i]);
                // Points within 0.06 of the tip narrow, and the tip itself gets width 0. A point
                // 0.04 behind the tip keeps 0.75 of its width.
                widths.Add(Mathf.Lerp(w0, w1, l.Along[i] / l.Length)
                    * Mathf.Clamp01((shown - l.Along[i]) / 0.08f + 0.25f));
            }
            // The soft band is 2.6× as wide at half alpha and lies 0.001 under the core.
            Band(pts, widths, 2.6f, Hot(white * 0.35f, 0.55f * level, 0.5f), 0f);
            Band(pts, widths, 1.0f, Hot(white, level, 1f), 0.001f);
        }

        /// <summary>Longest segment a band is split into before it is laid on the surface.</summary>
        const float FoldStep = 0.02f;

        void Band(List<Vector2> pts, List<float> widths, float scale, Color colour, float above, bool front = false)
        {
            // Densify lengthens the caller's lists in place. Strip passes fresh lists, and edge
            // bands stay in the portal plane, so they skip it.
            if (!front) Densify(pts, widths);
            int n = pts.Count, v0 = _v.Count;
            for (int i = 0; i < n; i++)
            {
                // End points use the one neighbour they have for the tangent.
                var d = (pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                var n2 = new Vector2(-d.y, d.x) * (widths[i] * scale * 0.5f);
                if (front)
                {
                    _v.Add(new Vector3(pts[i].x + n2.x, pts[i].y + n2.y, 0.004f + above));
                    _v.Add(new Vector3(pts[i].x - n2.x, pts[i].y - n2.y, 0.004f + above));
                }
                else
                {
                    _v.Add(At(pts[i] + n2, above));
                    _v.Add(At(pts[i] - n2, above));
                }
                _c.Add(colour); _c.Add(colour);
            }
            for (int i = 0; i + 1 < n; i++)
            {
                int a = v0 + i * 2, b = a + 2;
                _t.Add(a); _t.Add(b); _t.Add(b + 1);
                _t.Add(a); _t.Add(b + 1); _t.Add(a + 1);
            }
        }

        /// <summary>Subdivides segments longer than FoldStep, interpolating the widths.</summary>
        static void Densify(List<Vector2> pts, List<float> widths)
        {
            // Runs backward so that insertions never shift segments still to be done. Inserting at
            // i from k = n−1 down leaves the new points in ascending order. A segment 0.05 long
            // gets n = 3 and points at 1/3 and 2/3. A zero-length segment gets none.
            for (int i = pts.Count - 1; i > 0; i--)
            {
                int n = Mathf.CeilToInt((pts[i] - pts[i - 1]).magnitude / FoldStep);
                for (int k = n - 1; k >= 1; k--)
                {
                    float f = (float)k / n;
                    pts.Insert(i, Vector2.Lerp(pts[i - 1], pts[i], f));
                    widths.Insert(i, Mathf.Lerp(widths[i - 1], widths[i], f));
                }
            }
        }

        /// <summary>A band along the portal's edge, `count` outline points from `from` in direction `step`,
        /// clipped to the front and jittered outward until it calms.</summary>
        void EdgeArc(int from, int step, int count, float width, float white, float level, float calm)
        {
            var pts = new List<Vector2>(count);
            var stroke = new List<float>(count);
            int n = _edge.Length;
            for (int i = 0; i < count; i++)
            {
                // The double modulo keeps the index in 0…n−1 for the negative offsets of step −1
                // and for `to` values up to 2n − 1.
                int j = ((((from + step * i) % n) + n) % n);
                var p = MineReveal.Clip(_edge[j], _front);
                var tangent = MineReveal.Clip(_edge[(j + 1) % n], _front) - MineReveal.Clip(_edge[(j + n - 1) % n], _front);
                var g = new Vector2(tangent.y, -tangent.x).normalized;
                // Jitters each point by up to ±0.015 across the outline, shrinking to
                // nothing as calm reaches 1.
                p += g * ((Mathf.PerlinNoise(j * 0.7f, Time.time * 40f) - 0.5f) * 0.03f * (1f - calm));
                pts.Add(p);
                stroke.Add(width);
            }
            Band(pts, stroke, 2.6f, Hot(white * 0.35f, 0.55f * level, 0.5f), 0.002f, true);
            Band(pts, stroke, 1.0f, Hot(white, level, 1f), 0.003f, true);
        }

        /// <summary>The blaze: nested rings from the hit point out to the edge, brightest at the centre.</summary>
        void Blaze(float k)
        {
            int n = _edge.Length, v0 = _bv.Count;
            _bv.Add(new Vector3(_hit.x, _hit.y, 0.002f));
            _bc.Add(Hot(0.7f, 1f, 0.95f * k));
            // Vertex layout: centre first, then one ring of n points for each fraction. Triangles
            // fan from the centre to the first ring, then join each ring to the next with quads.
            float[] f = { 0.55f, 0.88f, 1f };
            float[] hue = { 0.25f, 0.45f, 0.9f };
            for (int ring = 0; ring < f.Length; ring++)
                for (int i = 0; i < n; i++)
                {
                    var p = Vector2.Lerp(_hit, MineReveal.Clip(_edge[i], _front), f[ring]);
                    _bv.Add(new Vector3(p.x, p.y, 0.002f));
                    _bc.Add(Hot(hue[ring], 1f, Mathf.Min(1f, 1.1f * k)));
                }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                _bt.Add(v0); _bt.Add(v0 + 1 + j); _bt.Add(v0 + 1 + i);
                for (int level = 0; level + 1 < f.Length; level++)
                {
                    int a = v0 + 1 + level * n + i, b = v0 + 1 + level * n + j, c = a + n, d = b + n;
                    _bt.Add(a); _bt.Add(d); _bt.Add(b);
                    _bt.Add(a); _bt.Add(c); _bt.Add(d);
                }
            }
        }

        /// <summary>The star is a small fan from the hit point.</summary>
        void Fan(Vector2[] star, float scale, Color colour, float above)
        {
            int v0 = _v.Count;
            _v.Add(At(_hit, above));
            _c.Add(colour);
            foreach (var point in star) { _v.Add(At(_hit + point * scale, above)); _c.Add(colour); }
            for (int i = 0; i < star.Length; i++)
            {
                _t.Add(v0);
                _t.Add(v0 + 1 + (i + 1) % star.Length);
                _t.Add(v0 + 1 + i);
            }
        }

        sealed class Line
        {
            public List<Vector2> P = new List<Vector2>();
            public float[] Along;
            public float Length;
            public float W0, W1;
            public int Depth;
            public float Dist0;     // along where the root sits on its parent
            public bool Corner;     // runs toward a corner
            public float Cross;     // distance from the centre at which the trunk crosses the edge

            public void Measure()
            {
                Along = new float[P.Count];
                for (int i = 1; i < P.Count; i++) Along[i] = Along[i - 1] + (P[i] - P[i - 1]).magnitude;
                Length = Along[P.Count - 1];
            }
        }
    }
}
