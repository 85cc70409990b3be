using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun
{
    internal static class SpiritBullets
    {
        /// <summary>
        /// Option indexes this array, so bullet-set 1..4 picks entries 0..3. Dash and Gap stay 0
        /// for the looks that set neither, and ValuesChanged sends those zeros to the shader too.
        /// </summary>
        public static readonly Look[] Options =
        {
            new Look { Name = "B1 lilac beam, magenta edge",
                       Width = 1.6f, Alpha = 0.85f, Core = 0.35f, Boost = 1.2f },
            new Look { Name = "B2 thin faint thread",
                       Width = 0.7f, Alpha = 0.45f, Core = 0.6f, Boost = 1.1f },
            new Look { Name = "B3 dashes",
                       Width = 1.3f, Alpha = 0.85f, Core = 0.4f, Boost = 1.2f,
                       Dash = 0.9f, Gap = 0.45f },
            new Look { Name = "B4 wide magenta glow, thin lilac core",
                       Width = 3.2f, Alpha = 0.6f, Core = 0.12f, Boost = 1.4f }
        };

        /// <summary>
        /// Zero-based index into Options. bullet-set stores pick - 1 here.
        /// </summary>
        public static int Option;
        /// <summary>
        /// Zero or less means tracers leave no copy. DebugSet clamps a negative hold to 0.
        /// </summary>
        public static float HoldSeconds;
        public static string LastTracer = "none yet";

        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int BoostId = Shader.PropertyToID("_Boost");
        private static readonly int DashId = Shader.PropertyToID("_Dash");
        private static readonly int GapId = Shader.PropertyToID("_Gap");
        private static readonly int LengthId = Shader.PropertyToID("_Length");

        private static Material _material;
        /// <summary>
        /// Set on the first MaterialOrNull call, whether or not the load works. A missing material
        /// is therefore looked for only once.
        /// </summary>
        private static bool _loaded;

        // Where recent shots' bullets ended, with the dimension each was made in, so
        // an impact effect at that point can be matched to its shot.
        private struct Landing { public Vector3 Point; public Dimension Dimension; public bool ThroughDoor; public float Time; }
        /// <summary>
        /// Pruned only inside NoteLanding. Entries older than Remembered can still match in
        /// TryLanding until the next landing is noted.
        /// </summary>
        private static readonly List<Landing> Landings = new List<Landing>();

        // How long a landing is kept, in seconds.
        private const float Remembered = 2.0f;

        // Carries a tracer's drawn length to its shader.
        private static MaterialPropertyBlock _block;

        /// <summary>
        /// Clamped, so an out-of-range Option reads the nearest look. For example, 7 reads B4 and
        /// its width 3.2.
        /// </summary>
        public static float WidthFactor => Options[Mathf.Clamp(Option, 0, Options.Length - 1)].Width;

        // The dimension a gun's shooter is in, and whether the shooter is this
        // peer's own player.
        public static bool TryShotDimension(Weapon weapon, out Dimension dimension)
            => TryShotDimension(weapon, out dimension, out _);

        /// <summary>
        /// False when the weapon is null or its shooter has no id in ModePlayers. In that case
        /// dimension is Real and own is false.
        /// </summary>
        public static bool TryShotDimension(Weapon weapon, out Dimension dimension, out bool own)
        {
            dimension = Dimension.Real;
            own = false;
            if (weapon == null)
            {
                return false;
            }

            int id = ModePlayers.IdOf(ShooterOf(weapon));
            if (id < 0)
            {
                return false;
            }

            dimension = Dimensions.Of(id);
            own = id == ModePlayers.LocalId();
            return true;
        }

        // The shooter: the gun's player controller, then its root object, then the
        // top of the gun's hierarchy.
        private static GameObject ShooterOf(Weapon weapon)
        {
            if (weapon.playerController != null)
            {
                return weapon.playerController.gameObject;
            }
            if (weapon.rootObject != null)
            {
                return weapon.rootObject;
            }

            return weapon.transform.root.gameObject;
        }

        // Notes where a shot's bullet finished and in which dimension; landings
        // older than the kept span are dropped first.
        public static void NoteLanding(Vector3 point, Dimension dimension, bool throughDoor)
        {
            // Unscaled time, so a paused or slowed game does not stretch the two-second span.
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the entry that slides into index i.
            for (int i = Landings.Count - 1; i >= 0; i--)
            {
                if (now - Landings[i].Time > Remembered) { Landings.RemoveAt(i); }
            }

            Landings.Add(new Landing { Point = point, Dimension = dimension,
                                       ThroughDoor = throughDoor, Time = now });
        }

        /// <summary>
        /// Scans newest first, so when two landings share a point the latest one wins. A point
        /// matches within 0.01 m, since 0.0001 is 0.01 squared.
        /// </summary>
        private static bool TryLanding(Vector3 point, out Dimension dimension, out bool throughDoor)
        {
            for (int i = Landings.Count - 1; i >= 0; i--)
            {
                if ((Landings[i].Point - point).sqrMagnitude <= 0.0001f)
                {
                    dimension = Landings[i].Dimension;
                    throughDoor = Landings[i].ThroughDoor;
                    return true;
                }
            }

            dimension = Dimension.Real;
            throughDoor = false;
            return false;
        }

        // Impact effects take the dimension of the landing noted at their point,
        // or else the dimension of whoever fired the gun.
        public static void BeforeImpact(Weapon __instance, Vector3 hitPoint,
                                        out DimensionEffects.Context? __state)
        {
            // A null state tells AfterImpact there is nothing to restore.
            __state = null;
            if (__instance == null || !DimensionEffects.Needed)
            {
                return;
            }

            DimensionEffects.Prepare(__instance);
            // The landing noted at this point wins. Only without one does the shooter's dimension
            // apply, and then throughDoor stays false.
            if (!TryLanding(hitPoint, out Dimension dimension, out bool throughDoor)
                && !TryShotDimension(__instance, out dimension))
            {
                return;
            }
            // Harmony hands __state from this prefix to the matching postfix, which restores what
            // Push returned.
            __state = DimensionEffects.Push(dimension, throughDoor);
        }

        public static void AfterImpact(DimensionEffects.Context? __state) => Pop(__state);

        // Firing effects take the dimension of whoever fired the gun.
        public static void BeforeFireEffect(Weapon __instance, out DimensionEffects.Context? __state)
        {
            __state = null;
            if (__instance == null || !DimensionEffects.Needed)
            {
                return;
            }

            DimensionEffects.Prepare(__instance);
            if (!TryShotDimension(__instance, out Dimension dimension))
            {
                return;
            }
            __state = DimensionEffects.Push(dimension, false);
        }

        public static void AfterFireEffect(DimensionEffects.Context? __state) => Pop(__state);

        private static void Pop(DimensionEffects.Context? before)
        {
            if (before.HasValue)
            {
                DimensionEffects.Restore(before.Value);
            }
        }

        // A tracer the game drew: noted for tracing when that is on, shadowless,
        // kept as a still copy when a hold is set, and registered with its dimension.
        public static void Tag(LineRenderer line, Dimension dimension, bool throughDoor, bool own)
        {
            if (line == null)
            {
                return;
            }

            if (DimensionDamage.Trace)
            {
                LastTracer = Describe(line) + ", in " + Dimensions.Name(dimension)
                             + (throughDoor ? " after a Door" : "");
            }
            line.shadowCastingMode = ShadowCastingMode.Off;

            Keep(line, dimension, throughDoor, own);
            DimensionEffects.Register((line).gameObject, dimension, throughDoor, true, own);
        }

        // Hands the distance between a tracer's two ends to its shader.
        public static void SetLength(LineRenderer line)
        {
            // The length comes from positions 0 and 1, so a line with fewer has nothing to
            // measure.
            if (line == null || line.positionCount < 2)
            {
                return;
            }
            // One block serves every tracer. GetPropertyBlock first refills it with that line's
            // own values, so only _Length changes.
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }

            line.GetPropertyBlock(_block);
            _block.SetFloat(LengthId,
                Vector3.Distance(line.GetPosition(0), line.GetPosition(1)));
            line.SetPropertyBlock(_block);
        }

        // With a hold set, leaves a still copy of the tracer, stripped of its
        // scripts, for that many seconds.
        private static void Keep(LineRenderer line, Dimension dimension, bool throughDoor, bool own)
        {
            if (HoldSeconds <= 0f)
            {
                return;
            }

            // Instantiate also copies the tracer's scripts. Removing them keeps the copy as drawn.
            GameObject copy = UnityEngine.Object.Instantiate(line.gameObject,
                line.transform.position, line.transform.rotation);
            foreach (MonoBehaviour script in copy.GetComponents<MonoBehaviour>())
            {
                UnityEngine.Object.Destroy(script);
            }
            LineRenderer kept = copy.GetComponent<LineRenderer>();
            // Only the first two positions are set again, matching the two ends Describe and
            // SetLength read.
            kept.SetPosition(0, line.GetPosition(0));
            kept.SetPosition(1, line.GetPosition(1));
            DimensionEffects.Register(copy, dimension, throughDoor, true, own);
            // The copy lives HoldSeconds. For example, "hold 3" leaves it on screen for 3 s.
            UnityEngine.Object.Destroy(copy, HoldSeconds);
        }

        // Pushes the active look to the live material.
        public static void ValuesChanged()
        {
            // Before MaterialOrNull has made the material there is nothing to update.
            // MaterialOrNull calls this once the material exists.
            if (_material == null)
            {
                return;
            }

            Look look = Options[Mathf.Clamp(Option, 0, Options.Length - 1)];
            _material.SetColor(ColourId, DimensionLook.SpiritColour);
            _material.SetColor(GlowId, DimensionLook.SpiritGlow);
            _material.SetFloat(AlphaId, look.Alpha);
            _material.SetFloat(CoreId, look.Core);
            _material.SetFloat(BoostId, look.Boost);
            _material.SetFloat(DashId, look.Dash);
            _material.SetFloat(GapId, look.Gap);
        }

        // Loads the Spirit bullet material once; null when the bundle lacks it or
        // its shader cannot run here.
        public static Material MaterialOrNull()
        {
            if (_loaded)
            {
                return _material;
            }
            // Set before loading, so a failed load returns the cached null on every later call.
            _loaded = true;

            Material loaded = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/Spirit_Bullet.mat");
            if (loaded != null && loaded.shader != null && loaded.shader.isSupported)
            {
                // A copy, so setting the look's values never alters the bundle's own asset.
                _material = new Material(loaded) { name = "SpiritBullet" };
                ValuesChanged();
                Plugin.Log.LogInfo("Spirit bullets: material ready (shader " + _material.shader.name + ")");
                return _material;
            }

            Plugin.Log.LogInfo("Spirit bullets: the Spirit bullet material is not in this bundle; a shot from the other"
                + " dimension is drawn as the game draws it");
            return null;
        }

        private static string Describe(LineRenderer line)
        {
            StringBuilder sb = new StringBuilder();
            Material m = line.sharedMaterial;
            sb.Append(line.gameObject.name).Append(": shader ")
              .Append(m != null && m.shader != null ? m.shader.name : "none")
              .Append(", width ").Append(line.startWidth.ToString("0.###", CultureInfo.InvariantCulture))
              .Append(", length ")
              .Append(Vector3.Distance(line.GetPosition(0), line.GetPosition(1))
                          .ToString("0.#", CultureInfo.InvariantCulture))
              .Append(" m");
            return sb.ToString();
        }

        // bullet-set: 1..4 picks a look, hold N keeps a still copy of each tracer
        // for N seconds, and no argument reports the current state.
        public static string DebugSet(string arg)
        {
            // A null argument counts as no argument. Repeated spaces give no empty tokens.
            string[] tokens = (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The hold is parsed with the invariant culture, so "1.5" reads the same in every
            // locale.
            if (tokens.Length == 2 && tokens[0] == "hold"
                && float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float hold))
            {
                HoldSeconds = Mathf.Max(0f, hold);
                return HoldSeconds > 0f
                    ? string.Format("ok every tracer on this peer leaves a still copy for {0:0.#} s", HoldSeconds)
                    : "ok tracers leave no copy";
            }
            // Only a whole number from 1 to Options.Length picks a look. 0 and 5 fall through to
            // the error.
            if (tokens.Length == 1 && int.TryParse(tokens[0], out int pick)
                && pick >= 1 && pick <= Options.Length)
            {
                // Only the shared material changes. Widths of lines already drawn stay as they
                // were.
                Option = pick - 1;
                ValuesChanged();
                return "ok spirit bullet look " + Options[Option].Name
                       + " (lines already drawn keep their width)";
            }

            // Any other token count or word is an error. Only an empty argument reaches the
            // report.
            if (tokens.Length != 0)
            {
                return string.Format("error: bullet-set [1..{0}] | bullet-set hold <seconds>", Options.Length);
            }

            // _loaded tells apart "never tried" from "tried and not found".
            return "ok spirit bullet look " + Options[Option].Name
                   + ", material " + (_material != null ? _material.shader.name : (_loaded ? "none" : "not loaded yet"))
                   + ", " + string.Format("{0} effect(s) tagged with a dimension; last tracer: {1}",
                                          DimensionEffects.Count, LastTracer);
        }

        // One look bullet-set can pick: its width and the shader's alpha, core,
        // boost and dash pair.
        internal struct Look
        {
            public string Name;
            public float Width, Alpha, Core, Boost, Dash, Gap;
        }
    }

    // Marks a Spirit gun.
    internal sealed class SpiritGunMark : MonoBehaviour { }

    // One renderer of a Spirit gun, with the two materials arrays the looks
    // switch between.
    internal sealed class SpiritGunPart : MonoBehaviour
    {
        /// <summary>
        /// Captured before recolouring, so look 3 can restore the game's materials.
        /// </summary>
        public Material[] Plain;   // the game's own materials only
        public Material[] Tinted;  // the Spirit-coloured ones
    }
}
