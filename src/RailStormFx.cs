using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The Storm Rail's body: an electric arc between the posts of each electrode pair, discharges
    /// crawling over the barrel's fins, and more around the coil mouth.
    /// </summary>
    public sealed class RailStormFx : MonoBehaviour
    {
        // Radii of the barrel's fin rings at either end, and of the coil mouth ring.
        private const float FinRadius0 = 0.0854f;
        private const float FinRadius1 = 0.0366f;
        private const float CoilRadius = 0.0293f;

        /// <summary>Fraction of the cooldown with no arcs: a coil with no power sits dark.</summary>
        private const float DarkFraction = 0.15f;

        /// <summary>After firing: the crawls run in the shot's colour for this long.</summary>
        private const float ShotGlowTime = 0.25f;

        // Line widths.
        private const float CoreWidth = 0.006f;
        private const float SecondWidth = 0.0035f;
        private const float HaloWidth = 0.024f;
        private const float SparkWidth = 0.005f;
        private const float CrawlWidth = 0.004f;
        private const float CrawlHaloWidth = 0.012f;

        // Violet blue, not cyan: the resting colour of the crawls.
        private static readonly Color Rest = new Color(0.75f, 0.85f, 1f);

        /// <summary>One electrode pair: its two post anchors, its arc line, and the corona standing
        /// around it.</summary>
        private sealed class Cell
        {
            public Transform A;
            public Transform B;
            public Color Colour;
            public LineRenderer Core;
            // A second discharge path under the first: real current does not take one route, and two
            // paths flickering together read as a thicker, more unstable channel.
            public LineRenderer Second;
            public LineRenderer Halo;
            // The breakdown sparks reaching in from either post.
            public LineRenderer SparkA;
            public LineRenderer SparkB;
        }

        /// <summary>One crawling discharge between two coaxial rings (barrel band or coil mouth).</summary>
        private sealed class CrawlLine
        {
            public LineRenderer Core;
            public LineRenderer Halo;
        }

        private readonly Cell[] _cells = new Cell[2];
        private Transform _barrel0, _barrel1, _coil0, _coil1;
        private CrawlLine[] _barrelCrawls;
        private CrawlLine[] _coilCrawls;
        private PortalRailWeapon _gun;
        private float _next;
        private bool _ready;

        /// <summary>Holder for the arcing lines.</summary>
        private Transform _holder;

        /// <summary>The gun's body renderer, whose layer the holder follows.</summary>
        private Renderer _body;

        private LineRenderer Line(float width)
        {
            return LiveLines.Line(_holder, width);
        }

        /// <summary>A crawl: a halo line under a core line.</summary>
        private CrawlLine NewCrawl()
        {
            return new CrawlLine
            {
                Halo = Line(CrawlHaloWidth),
                Core = Line(CrawlWidth)
            };
        }

        /// <summary>Whether the ready message has been logged this session.</summary>
        private static bool _logged;

        private void Awake()
        {
            // A LineRenderer with no shader renders as a solid white beam, not a missing one, so without
            // the line shader nothing is drawn at all.
            if (!LiveLines.Available) { enabled = false; return; }
            // Inactive children are included, so the body is found even while it is hidden.
            _body = GetComponentInChildren<MeshRenderer>(true);
            _holder = LiveLines.Holder(transform, "StormLines");
            for (int i = 0; i < 2; i++)
            {
                string suffix = i == 0 ? "A" : "B";
                _cells[i] = new Cell
                {
                    A = transform.Find("Arc" + suffix + "0"),
                    B = transform.Find("Arc" + suffix + "1"),
                    Colour = PortalVisuals.ColourFor(true, i == 1),
                    Halo = Line(HaloWidth),
                    Core = Line(CoreWidth),
                    Second = Line(SecondWidth),
                    SparkA = Line(SparkWidth),
                    SparkB = Line(SparkWidth)
                };
            }
            // Any of these anchors may be absent; DrawCell and Crawl skip their lines when one is
            // null.
            _barrel0 = transform.Find("BarrelArc0");
            _barrel1 = transform.Find("BarrelArc1");
            _coil0 = transform.Find("CoilArc0");
            _coil1 = transform.Find("CoilArc1");
            _barrelCrawls = new[] { NewCrawl(), NewCrawl(), NewCrawl(), NewCrawl() };
            _coilCrawls = new[] { NewCrawl(), NewCrawl() };
            // The flag is static, so only the first instance in a session logs.
            if (!_logged)
            {
                _logged = true;
                bool anchors = _cells[0].A != null && _cells[0].B != null
                    && _cells[1].A != null && _cells[1].B != null;
                Plugin.Log.LogInfo("Storm Rail: live arcs ready (" + _holder.childCount + " lines; cell anchors "
                    + (anchors ? "found" : "MISSING") + ")");
            }
        }

        private void Start()
        {
            // With no weapon found, Level reports full, so the arcs show steady and ready.
            _gun = GetComponentInParent<PortalRailWeapon>();
        }

        /// <summary>Fire hook: the crawls run in the fired colour instead of the rest one for
        /// <see cref="ShotGlowTime"/>.</summary>
        /// <param name="colour">The colour the fired shot wears.</param>
        public void Fire(Color colour)
        {
            _sinceShot = 0f;
            _shotColour = colour;
            // Zeroing _next forces the next Update past its interval check, so the shot colour
            // shows at once.
            _next = 0f; // redraw in this frame's colour, not the held rest one
        }

        /// <summary>
        /// The charge level shown, from the weapon's remaining cooldown. Below
        /// <see cref="DarkFraction"/> the arcs go out rather than running on depleted coils.
        /// </summary>
        /// <returns>0..1.</returns>
        private float Level()
        {
            if (_gun == null) return 1f;
            float left = _gun.CooldownRemaining;
            // Below, 1 − left/0.3 is rescaled past the dark fraction. Any left ≥ 0.255 gives 0.
            // With left = 0.15: (0.5 − 0.15)/0.85 ≈ 0.41.
            if (left <= 0f) return 1f; // no cooldown running: full
            // The 0.999 keeps any running cooldown below 1, so "ready" only ever comes from the
            // early return above.
            return Mathf.Clamp01(((1f - left / PortalRailWeapon.Cooldown) - DarkFraction) / (1f - DarkFraction)) * 0.999f;
        }

        /// <summary>
        /// The starting value of 99 puts the first frames well past ShotGlowTime, so they show the
        /// rest colour.
        /// </summary>
        private float _sinceShot = 99f;
        private Color _shotColour = Rest;

        private void Update()
        {
            // The timer advances every frame, even when the redraw below is skipped.
            _sinceShot += Time.deltaTime;

            // Keeps the holder on the body's layer, every frame, since whoever holds the gun may change.
            LiveLines.FollowLayer(_holder, _body);

            float level = Level();
            bool ready = level >= 1f;
            // Redraw at once when readiness changes, rather than waiting out the interval.
            if (Time.time < _next && ready == _ready) return;
            _ready = ready;
            // Redraws come 40 to 90 ms apart. When the shot glow ends, the rest colour waits for
            // the next one.
            _next = Time.time + Random.Range(0.04f, 0.09f);

            foreach (Cell cell in _cells) DrawCell(cell, level);

            // A discharge running down the barrel and out through the coil: the same crawls, in the
            // fired colour for a moment after the shot instead of the steady rest one.
            bool shooting = _sinceShot < ShotGlowTime;
            Color tint = shooting ? _shotColour : Rest;
            foreach (CrawlLine c in _barrelCrawls)
                Crawl(c, _barrel0, _barrel1, FinRadius0, FinRadius1,
                    0.07f, tint, shooting ? 1f : 0.55f, shooting ? 0f : 0.5f);
            foreach (CrawlLine c in _coilCrawls)
                Crawl(c, _coil0, _coil1, CoilRadius, CoilRadius,
                    0.20f, tint, shooting ? 1f : 0.6f, shooting ? 0f : 0.55f);
        }

        /// <summary>At full level an intact arc between the posts; below it, sparks reaching in from
        /// either post as far as the level allows; at zero, nothing.</summary>
        /// <param name="c">The cell being drawn (its two post anchors and renderers).</param>
        /// <param name="level">The shown level, 0..1 (<see cref="Level"/>).</param>
        private void DrawCell(Cell c, float level)
        {
            if (c.A == null || c.B == null) return;
            // Both posts are taken in this transform's space, like the crawls.
            Vector3 a = transform.InverseTransformPoint(c.A.position);
            Vector3 b = transform.InverseTransformPoint(c.B.position);
            Color bright = Color.Lerp(c.Colour, Color.white, 0.6f);

            // Full power: an intact, continuous arc, so the weapon looks unmistakably ready to fire.
            if (level >= 1f)
            {
                Bolts.Jagged(c.Core, a, b, 10, 0.20f);
                LiveLines.Paint(c.Core, bright, 1f);
                LiveLines.Follow(c.Halo, c.Core);
                LiveLines.Paint(c.Halo, c.Colour, Random.Range(0.3f, 0.45f));

                // The current that did not take the first path, missing now and then.
                if (Random.value < 0.20f)
                {
                    c.Second.positionCount = 0;
                }
                else
                {
                    Bolts.Jagged(c.Second, a, b, 10, 0.30f);
                    LiveLines.Paint(c.Second, c.Colour, Random.Range(0.5f, 0.8f));
                }
                LiveLines.Off(c.SparkA, c.SparkB);
                return;
            }

            LiveLines.Off(c.Core, c.Second, c.Halo);
            if (level <= 0f) 
                { 
                    LiveLines.Off(c.SparkA, c.SparkB); 
                    return; 
                }
            // Each spark reaches at most about 52% of the span from its post. At level 0.5 it
            // reaches 20 to 26%.
            float power = 0.5f * level * Random.Range(0.8f, 1.05f);
            Bolts.Jagged(c.SparkA, a, Vector3.Lerp(a, b, power), 4, 0.35f);
            Bolts.Jagged(c.SparkB, b, Vector3.Lerp(b, a, power), 4, 0.35f);

            // Spark brightness grows with the level, 0.4..1.0.
            float sparkAlpha = 0.4f + 0.6f * level;
            LiveLines.Paint(c.SparkA, bright, sparkAlpha);
            LiveLines.Paint(c.SparkB, bright, sparkAlpha);
        }

        /// <summary>A crawling discharge, drawn in model space between the endpoint transforms'
        /// positions, on the given rings' rims, <c>step</c> long along the span.</summary>
        /// <param name="l">The crawl line (Core/Halo pair).</param>
        /// <param name="p0">One endpoint transform (ring starts here).</param>
        /// <param name="p1">The other endpoint transform (ring ends here).</param>
        /// <param name="r0">Ring radius at p0.</param>
        /// <param name="r1">Ring radius at p1.</param>
        /// <param name="step">Fraction of the span per discharge.</param>
        /// <param name="colour">Core colour before the bright lerp.</param>
        /// <param name="alpha">Core brightness.</param>
        /// <param name="darkChance">Per-poll chance the discharge skips.</param>
        private void Crawl(CrawlLine l, Transform p0, Transform p1, float r0, float r1,
            float step, Color colour, float alpha, float darkChance)
        {
            if (p0 == null || p1 == null || Random.value < darkChance)
                { LiveLines.Off(l.Core, l.Halo); return; }
            Vector3 a = transform.InverseTransformPoint(p0.position);
            Vector3 b = transform.InverseTransformPoint(p1.position);
            Vector3 axis = (b - a).normalized;
            // u and v span the ring plane only while the span is not parallel to model up.
            Vector3 u = Vector3.Cross(axis, Vector3.up).normalized;
            Vector3 v = Vector3.Cross(u, axis);
            Vector3 Point(float tt, float ang) =>
                Vector3.Lerp(a, b, tt) + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang))
                * Mathf.Lerp(r0, r1, tt) * 1.04f;

            // A random stretch of the span at a random angle, twisting a little along its length.
            float t0 = Random.Range(0f, 1f - step);
            float ang0 = Random.Range(0f, 2f * Mathf.PI);
            Bolts.Jagged(l.Core, Point(t0, ang0), Point(t0 + step, ang0 + Random.Range(-0.7f, 0.7f)), 4, 0.40f);
            LiveLines.Paint(l.Core, Color.Lerp(colour, Color.white, 0.4f), alpha);
            LiveLines.Follow(l.Halo, l.Core);
            LiveLines.Paint(l.Halo, colour, alpha * 0.35f);
        }
    }
}
