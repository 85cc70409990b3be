using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // The portal weapons' kick, shot and portal sounds, sparks, lights and lightning.
    internal static class PortalEffects
    {
        // --- config (bound by Plugin, through Init)

        // What crackles on the energy balls: lightning the mod draws, or a copy of the
        // game's own Taser electricity. Takes effect on the next launch.
        internal enum BallEnergyStyle
        {
            /// <summary>
            /// BepInEx stores enum settings by name, so renaming a member resets players' saved
            /// choice.
            /// </summary>
            Lightning,
            Taser,
        }

        private static ConfigEntry<BallEnergyStyle> _ballEnergy;
        public static BallEnergyStyle BallEnergy => _ballEnergy?.Value ?? BallEnergyStyle.Lightning;

        private static ConfigEntry<float> _volume;
        private static ConfigEntry<float> _recoil;

        // How hard the Portal Guns kick as a whole (0 = the base gun's own kick).
        public static float RecoilScale => _recoil?.Value ?? 1f;

        private static AudioClip _fireClip;   // Portal A's voice
        private static AudioClip _landClip;
        private static AudioClip _fizzleClip;
        private static AudioClip _fireClipB;   // Portal B's voice
        private static AudioClip _landClipB;
        private static AudioClip _fizzleClipB;
        private static Material _lineMaterial;
        private static bool _loaded;

        private const float SoundLift = 0.3f;

        private const float GunRange = 170f;
        private const float SmallRange = 70f;

        // Binds the effect settings.
        public static void Init(ConfigFile config)
        {
            _ballEnergy = config.Bind("Effects", "BallEnergy", BallEnergyStyle.Lightning,
                "What crackles on the Portal Guns' energy balls: Lightning (live bolts drawn by the mod) or Taser (a copy of the game's own Taser electricity). Takes effect on the next game start.");
            _volume = config.Bind("Effects", "Volume", 1f,
                "Loudness of the Portal Guns' shot, Portal-opening and Fizzle sounds (0 = off).");
            _recoil = config.Bind("Effects", "Recoil", 1f,
                "How hard the Portal Guns kick (0 = the base gun's own kick).");
        }

        // The lines' own material, loaded from the bundle at first use.
        internal static Material LineMaterial { get { Load(); return _lineMaterial; } }

        private static void Load()
        {
            // The flag is set before loading, so a failed or missing asset is not retried: it
            // stays null for the rest of the session.
            if (_loaded) return;
            _loaded = true;

            _fireClip = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_fire.wav");
            _landClip = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_land.wav");
            _fizzleClip = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_fizzle.wav");

            _fireClipB = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_fire_b.wav");
            // Portal B falls back to Portal A's clips; the log below tells them apart by
            // reference.
            if (_fireClipB == null) _fireClipB = _fireClip; // an older bundle without Portal B's voice
            _landClipB = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_land_b.wav");
            if (_landClipB == null) _landClipB = _landClip;
            _fizzleClipB = PortalGunModel.LoadBundleAsset<AudioClip>("Assets/PortalGun/Audio/portal_fizzle_b.wav");
            if (_fizzleClipB == null) _fizzleClipB = _fizzleClip;

            _lineMaterial = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/PortalGun_Sparks.mat");

            Plugin.Log.LogInfo("Effects: sounds " + (_fireClip != null && _landClip != null ? "loaded" : "missing")
                + " (Fizzle " + (_fizzleClip != null ? "loaded" : "missing: an older bundle, the game's click stands in") + ")"
                + " (Portal B voice " + (_fireClipB != _fireClip ? "loaded" : "missing") + ")"
                + ", lightning material " + (_lineMaterial != null ? "loaded" : "missing"));
        }

        // Recoil and the fire animation: the recoil and the item's kick are scaled per
        // weapon kind, and the animator kick clip is turned off.
        public static void TuneKick(Weapon weapon, PortalGunKind kind)
        {
            // The recoil bound, and the item kick. The mine and the launcher kick harder.
            float recoilBound = kind == PortalGunKind.Mine ? 2.4f
                : kind == PortalGunKind.Launcher ? 3.2f : 2f;
            float punch = kind == PortalGunKind.Mine ? 1.8f
                : kind == PortalGunKind.Launcher ? 2.6f : 1.6f;

            // Multiplied by the user's Recoil setting (0 = the base gun's own, 1 = this).
            Scale<Vector3>(weapon, "recoil", recoilBound);
            Scale<Vector3>(weapon, "animationPunch", punch);
            Scale<Vector3>(weapon, "foreArmAnimationPunch", punch);
            weapon.akAnim = false;
            // A touch longer, and jitters a touch more. Only ever increasing.
            weapon.duration = Mathf.Max(weapon.duration, 0.28f);
            weapon.vibrato = Mathf.Max(weapon.vibrato, 7);
        }

        // Scales a Weapon vector field by the user's Recoil setting. A zero `recoil` is
        // replaced by a plain rightward one first, so that there is something to scale.
        private static void Scale<T>(Weapon weapon, string field, float factor)
        {
            var f = AccessTools.Field(typeof(Weapon), field);
            // A field that isn't found, or isn't a Vector3, is left alone, so TuneKick never
            // throws over it.
            if (f == null) return;
            var value = f.GetValue(weapon);
            if (!(value is Vector3 v)) return;
            // Only the recoil field gets this substitute; the punch fields stay zero when zero.
            if (v.sqrMagnitude < 1e-6f && field == "recoil") v = new Vector3(2f, 0f, 0f);
            // Worked numbers: with Recoil 0 the factor is Lerp(1, f, 0) * 1 = 1, so the value is
            // unchanged; with Recoil 0.5 and f = 2 it is 1.5; with Recoil 2 and f = 2 it is 2 * 2
            // = 4. Above 1 the setting multiplies on top of the full per-kind factor.
            f.SetValue(weapon, v * (Mathf.Lerp(1f, factor, Mathf.Clamp01(RecoilScale)) * Mathf.Max(1f, RecoilScale)));
        }

        // A shot: the sound, the muzzle effect, and the camera kick.
        // shooterIsLocal says whether the camera kick should be played at all.
        public static void Shot(PortalGunWeapon gun, PortalGunKind kind, bool isB, Color colour, bool shooterIsLocal)
        {
            // The audio has to load before its references are read.
            Load();
            if (gun == null) return;

            Vector3 muzzle = gun.MuzzlePositionForFx;
            Vector3 forward = gun.shootPoint != null ? gun.shootPoint.forward : gun.transform.forward;
            float size = kind == PortalGunKind.Mine ? 0.75f : kind == PortalGunKind.Launcher ? 1f : 0.6f;

            // A Rail counts as a laser only if a LaserRailFx sits somewhere under the gun.
            bool laser = kind == PortalGunKind.Rail && gun.GetComponentInChildren<LaserRailFx>() != null;
            var shotSound = kind == PortalGunKind.Rail ? PortalSounds.RailShot(laser, isB) : isB ? _fireClipB : _fireClip;
            // _volume is read directly here and in Opened, Fizzled and RiftSound, so Init has to
            // have run before any of them; only BallEnergy and RecoilScale fall back to defaults
            // when unbound.
            if (shotSound != null && gun.audio != null && _volume.Value > 0f)
            {
                // The base weapon's firing source itself; pitch ranges per kind.
                gun.audio.pitch = kind == PortalGunKind.Mine ? UnityEngine.Random.Range(1.12f, 1.20f)
                    : kind == PortalGunKind.Rail ? UnityEngine.Random.Range(0.98f, 1.02f)
                    : UnityEngine.Random.Range(0.94f, 1.02f);
                // Clamped to 1, so Volume settings above about 1.11 sound the same as 1.11.
                gun.audio.PlayOneShot(shotSound, Mathf.Clamp01(0.9f * _volume.Value));
            }

            if (laser)
            {
                RailMuzzleFlash.Laser(muzzle, forward, colour);
            }
            else if (kind == PortalGunKind.Rail && gun.GetComponentInChildren<RailStormFx>() != null)
            {
                RailMuzzleFlash.Storm(muzzle, forward, colour);
            }
            else
            {
                Burst(muzzle, forward, colour, size);
            }

            // The camera kick — only on the shooter's own gun.
            if (shooterIsLocal)
            {
                // A failing camera kick is only logged, so the sound and muzzle effects already
                // spawned still stand.
                try { gun.CameraRevolverAnimation(); }
                catch (Exception ex) { Plugin.Log.LogDebug("Camera recoil failed: " + ex.Message); }
            }
        }

        // Muzzle burst: crackling bolts, sparks and a short light.
        private static void Burst(Vector3 muzzle, Vector3 forward, Color colour, float size)
        {
            CrackleBurst.Spawn(muzzle, forward, colour, 7, 8f, 50f, 0.20f * size, 0.45f * size, 0.02f, 0.14f);
            Sparks(muzzle, forward, colour, (int)(46f * size), 40f);
            Flash(muzzle, colour, 7f * size, 8f, 0.16f);
        }

        // A portal landing — sparks, a light, and the opening sound.
        // normal = the surface's outward normal.
        public static void Opened(Vector3 point, Vector3 normal, bool isB, Color colour, bool big)
        {
            Load();
            float size = big ? 1f : 0.6f;
            // Lifted off the surface so the burst does not start inside it.
            Sparks(point + normal * 0.05f, normal, colour, (int)(60f * size), 70f);
            Flash(point + normal * 0.2f, colour, 2.5f * size, 10f, 0.3f);

            // The shared PortalSounds clip wins; the bundle clips are used only when it returns
            // null.
            var openSound = PortalSounds.Open(isB) ?? (isB ? _landClipB : _landClip);
            if (openSound != null && _volume.Value > 0f)
                PlayAt(openSound, point + normal * SoundLift, 0.85f * _volume.Value * size, UnityEngine.Random.Range(0.95f, 1.05f), GunRange);
        }

        // The shot's fizzle, at the spot it burned out. `fallback` (the game's own click)
        // stands in for a bundle that lacks the fizzle sounds.
        public static void Fizzled(Vector3 point, bool isB, AudioClip fallback)
        {
            Load();
            // With FizzleSounds off nothing plays, not even the fallback click.
            if (_volume.Value <= 0f || !PortalSounds.FizzleSounds) return;
            var sound = isB ? _fizzleClipB : _fizzleClip;
            if (sound != null) PlayAt(sound, point, 0.6f * _volume.Value, UnityEngine.Random.Range(0.95f, 1.05f), SmallRange);
            else if (fallback != null) AudioSource.PlayClipAtPoint(fallback, point, Mathf.Clamp01(0.6f * _volume.Value));
        }

        // Rift sounds — kind: 0 = open, 1 = fire, 2 = fizzle, anything else = plain hit.
        // Each plays at its own shifted pitch.
        internal static void RiftSound(int kind, Vector3 at)
        {
            Load();
            if (_volume.Value <= 0f) return;
            switch (kind)
            {
                // All rift sounds use Portal A's clips; open, fire and fizzle play pitched down,
                // the plain hit pitched up.
                case 0: if (_landClip != null) PlayAt(_landClip, at, 0.8f * _volume.Value, UnityEngine.Random.Range(0.55f, 0.6f), GunRange); break;
                case 1: if (_fireClip != null) PlayAt(_fireClip, at, 0.5f * _volume.Value, UnityEngine.Random.Range(0.7f, 0.8f), SmallRange); break;
                case 2: if (_fizzleClip != null) PlayAt(_fizzleClip, at, 0.6f * _volume.Value, UnityEngine.Random.Range(0.65f, 0.7f), SmallRange); break;
                default: if (_fireClip != null) PlayAt(_fireClip, at, 0.55f * _volume.Value, UnityEngine.Random.Range(1.25f, 1.35f), SmallRange); break;
            }
        }

        // A short point light that fades out.
        internal static void Flash(Vector3 at, Color colour, float intensity, float range, float life)
        {
            var go = new GameObject("PortalFlash") { transform = { position = at } };
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            var fade = go.AddComponent<FadeLight>();
            fade.Life = life;
        }

        // Short streaks that scatter off in a cone, built in full as a particle system.
        internal static void Sparks(Vector3 at, Vector3 direction, Color colour, int count, float cone)
        {
            // The material is read from the field without calling Load, so callers must load
            // first; until then no sparks are drawn.
            if (_lineMaterial == null || count <= 0) return;
            var go = new GameObject("PortalSparks");
            go.transform.SetPositionAndRotation(at,
                Quaternion.LookRotation(direction.sqrMagnitude > 1e-6f ? direction : Vector3.forward));

            var particles = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem starts playing, and Unity does not allow changing the
            // main module's duration while it plays, so it is stopped and cleared first.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            main.startColor = colour;
            main.gravityModifier = 0.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The GameObject removes itself once every particle has died.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = particles.emission;
            emission.rateOverTime = 0f;
            // The burst count is cast to short, so it must stay below 32768.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = cone;
            shape.radius = 0.02f;
            var size = particles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Streaks stretch with speed, so faster sparks draw longer.
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.2f;
            renderer.sharedMaterial = _lineMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particles.Play();
        }

        // A one-shot 3D sound at a point, with a linear fall-off out to `range`.
        private static void PlayAt(AudioClip clip, Vector3 at, float volume, float pitch, float range)
        {
            var go = new GameObject("PortalSound") { transform = { position = at } };
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(volume);
            source.pitch = pitch;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = range;
            source.Play();
            SoundLinks.Started(source);
            // Lifetime follows the playback rate: a 2 s clip at pitch 0.55 lasts about 3.64 s,
            // plus 0.1 s spare. The Max keeps a zero or negative pitch from dividing by zero.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        internal sealed class FadeLight : MonoBehaviour
        {
            public float Life = 0.15f;
            private Light _light;
            private float _start;
            private float _age;

            private void Start()
            {
                _light = GetComponent<Light>();
                _start = _light.intensity;
            }

            private void Update()
            {
                _age += Time.deltaTime;
                // The age check comes before the division, so a Life of zero or less removes the
                // light without dividing by zero.
                if (_age >= Life) { Destroy(gameObject); return; }
                _light.intensity = _start * (1f - _age / Life);
            }
        }

        // Lightning forking outward from a point, retargeting again and again over its life.
        internal sealed class LightningBurst : MonoBehaviour
        {
            private Vector3 _dir;
            private float _reach;
            private float _life;
            private float _age;
            private float _next;
            private float _cone;
            private Color _colour;
            private readonly System.Collections.Generic.List<LineRenderer> _lines = new System.Collections.Generic.List<LineRenderer>();

            public static void Spawn(Vector3 at, Vector3 dir, Color colour, int bolts, float reach, float life, float cone)
            {
                if (PortalEffects.LineMaterial == null) return;
                var go = new GameObject("PortalLightningBurst");
                go.transform.position = at;
                var b = go.AddComponent<LightningBurst>();
                b._dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                b._reach = reach;
                b._life = life;
                b._colour = colour;
                b._cone = cone;
                for (int i = 0; i < bolts; i++) b._lines.Add(Bolts.NewLine(go.transform, true, 0.022f));
                // Drawn once here so the lines have a shape before the first Update.
                b.Regenerate();
            }

            private void Update()
            {
                _age += Time.deltaTime;
                // Checked before anything else, so a zero life ends the burst on its first frame.
                if (_age >= _life) { Destroy(gameObject); return; }
                if (_age >= _next) Regenerate();
                float alpha = 1f - _age / _life;
                foreach (var l in _lines) Bolts.Colour(l, _colour, alpha);
            }

            private void Regenerate()
            {
                // The bolts are reshaped every 0.05 s, not every frame.
                _next = _age + 0.05f;
                foreach (var l in _lines)
                {
                    // A straight up or down direction gives a zero cross product, hence the
                    // rightward fallback axis.
                    Vector3 axis = Vector3.Cross(_dir, Vector3.up);
                    Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), _dir)
                        * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, _cone), axis.sqrMagnitude > 1e-6f ? axis : Vector3.right)
                        * _dir;
                    Bolts.Jagged(l, Vector3.zero, dir * _reach * UnityEngine.Random.Range(0.5f, 1f), 7, 0.3f);
                }
            }
        }
    }

    // Jagged polylines for the lightning, redrawn at random each time.
    internal static class Bolts
    {
        // width is the line's thickness at its start.
        public static LineRenderer NewLine(Transform parent, bool worldSpace, float width)
        {
            var go = new GameObject("Bolt");
            go.transform.SetParent(parent, false);
            // Shares the parent's layer, so camera culling treats the bolts like their parent.
            go.layer = parent.gameObject.layer;
            var l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = PortalEffects.LineMaterial;
            l.useWorldSpace = false;
            l.textureMode = LineTextureMode.Stretch;
            l.numCapVertices = 2;
            // Tapers along its length.
            l.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(0.5f, width * 0.8f), new Keyframe(1f, width * 0.15f));
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.positionCount = 0;
            return l;
        }

        // A polyline from a to b (in the renderer's own space), its points pushed off
        // the straight line by noise that tapers to zero at both ends.
        public static void Jagged(LineRenderer l, Vector3 a, Vector3 b, int segments, float jitter)
        {
            Vector3 d = b - a;
            float length = d.magnitude;
            // A zero-length bolt would divide by zero below, so it is drawn empty instead.
            if (length < 1e-5f)
            {
                l.positionCount = 0;
                return;
            }
            Vector3 along = d / length;
            // The helper axis must not be parallel to the bolt, or the cross product would vanish.
            Vector3 up = Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 side = Vector3.Cross(along, up).normalized;
            Vector3 side2 = Vector3.Cross(along, side);
            // segments must be at least 1; with 0 the only point would be divided by zero.
            l.positionCount = segments + 1;
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                Vector3 p = a + d * t;
                if (i > 0 && i < segments)
                {
                    // The sine keeps both ends fixed and peaks mid-line; for a length of 2 and
                    // jitter 0.28 the middle points move up to ±0.56 on each side axis.
                    float spread = length * jitter * Mathf.Sin(Mathf.PI * t);
                    p += side * UnityEngine.Random.Range(-spread, spread)
                       + side2 * UnityEngine.Random.Range(-spread, spread);
                }
                l.SetPosition(i, p);
            }
        }

        // A bright start fading into the shot's colour at the end.
        public static void Colour(LineRenderer l, Color c, float alpha)
        {
            // The start is 55% of the way to white; the end keeps the colour at 80% of the alpha.
            Color core = Color.Lerp(c, Color.white, 0.55f);
            core.a = alpha;
            Color edge = c;
            edge.a = alpha * 0.8f;
            l.startColor = core;
            l.endColor = edge;
        }
    }

    // The energy ball's own lightning, drawn by the mod: bolts from the ball toward its
    // targets, and crawls across the ball's surface.
    public sealed class PortalLightning : MonoBehaviour
    {
        [SerializeField] private List<LineRenderer> _bolts = new List<LineRenderer>();
        [SerializeField] private List<LineRenderer> _crawls = new List<LineRenderer>();
        [SerializeField] private Color _colour = new Color(0.1f, 0.9f, 1f);
        [SerializeField] private Transform _ball;
        [SerializeField] private float _radius;
        [SerializeField] private Transform[] _targets;
        private float _next;

        public static PortalLightning Add(GameObject host, Transform ball, float radius, Transform[] targets, int bolts, int crawls)
        {
            if (PortalEffects.LineMaterial == null || ball == null) return null;
            var pl = host.AddComponent<PortalLightning>();
            pl._ball = ball;
            pl._radius = radius;
            // A null array is treated as no targets.
            pl._targets = targets ?? new Transform[0];
            // Parented to the ball, so they move and scale with it.
            var holder = new GameObject("Lightning");
            holder.transform.SetParent(ball, false);
            holder.layer = ball.gameObject.layer;
            // With no targets no beams are made, so Update never picks an index from an empty
            // array.
            int beams = pl._targets.Length > 0 ? bolts : 0;
            for (int i = 0; i < beams; i++) pl._bolts.Add(Bolts.NewLine(holder.transform, false, radius * 0.22f));
            for (int i = 0; i < crawls; i++) pl._crawls.Add(Bolts.NewLine(holder.transform, false, radius * 0.14f));
            return pl;
        }

        public void Tint(Color colour) => _colour = colour;

        private void Update()
        {
            // Reshaped every 0.04 to 0.09 s rather than each frame, which gives the flicker its
            // pace.
            if (_ball == null || Time.time < _next) return;
            _next = Time.time + UnityEngine.Random.Range(0.04f, 0.09f);

            // Bolts from near the surface to a random target; hidden once a target is gone.
            foreach (var l in _bolts)
            {
                // One bolt in four is hidden on each tick.
                if (UnityEngine.Random.value < 0.25f) { l.positionCount = 0; continue; }
                var target = _targets[UnityEngine.Random.Range(0, _targets.Length)];
                // A destroyed target compares equal to null, so its bolt stays hidden.
                if (target == null) { l.positionCount = 0; continue; }
                // The lines are local to the ball, so the target is brought into its space.
                Vector3 local = _ball.InverseTransformPoint(target.position);
                // Starts at 90% of the radius toward the target, shifted by up to 15% of the
                // radius.
                Vector3 from = local.normalized * _radius * 0.9f + UnityEngine.Random.insideUnitSphere * _radius * 0.15f;
                Bolts.Jagged(l, from, local, 8, 0.28f);
                Bolts.Colour(l, _colour, UnityEngine.Random.Range(0.7f, 1f));
            }

            // The crawls: an arc between two random points just above the surface,
            // jittered along the way.
            foreach (var l in _crawls)
            {
                if (UnityEngine.Random.value < 0.2f) { l.positionCount = 0; continue; }
                Vector3 a = UnityEngine.Random.onUnitSphere;
                Vector3 b = ((a + UnityEngine.Random.insideUnitSphere * 1.1f).normalized);
                // Crawls sit 4% to 14% above the surface; each point is rescaled to this length,
                // so the jitter bends only the direction.
                float length = _radius * UnityEngine.Random.Range(1.04f, 1.14f);
                const int n = 6;
                l.positionCount = n + 1;
                for (int i = 0; i <= n; i++)
                {
                    Vector3 p = Vector3.Slerp(a, b, i / (float)n);
                    if (i > 0 && i < n) p += UnityEngine.Random.insideUnitSphere * 0.12f;
                    l.SetPosition(i, p.normalized * length); // renderer is local to the ball
                }
                Bolts.Colour(l, _colour, UnityEngine.Random.Range(0.6f, 1f));
            }
        }
    }
}
