/*
 * Animates a launcher model's charge display and barrel motion each frame from two per-bank charge
 * records. Awake finds child parts by exact name (Rotor, the barrel pieces, Chamber, and Charge,
 * Pipe or Cap ending in A or B), records their rest positions and ball scales, and adds a point
 * light beside each ball it finds. Every Update spins the rotor and applies recoil from the time
 * since Fire was last called. For each bank, Step then advances its levels from the parent gun's
 * ChargeReady answer, and Show pushes them to renderers and lights. One MaterialPropertyBlock is
 * reused for every renderer, so each write first reads that renderer's own block back into it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    // The reactor's shine along the pipes: one lit charge indicator per barrel.
    public sealed class LauncherReactorFx : MonoBehaviour
    {
        /// <summary>
        /// Per-bank state whose levels run from 0 to 1. They start at 1 with WasReady true, so a
        /// bank reads fully lit until the gun first reports it spent.
        /// </summary>
        private sealed class Charge
        {
            public bool IsB;
            public Color Colour;
            /// <summary>
            /// Any of these stays null when Awake finds no child with the matching name and a
            /// Renderer, and Show skips null parts.
            /// </summary>
            public Renderer Ball, Pipe, Cap;
            public float BallLevel = 1f, Fill = 1f, CapLevel = 1f;
            public bool WasReady = true;
            /// <summary>
            /// How far the flush has run through the pipe, from 0 to 1. It goes back to 0 only when
            /// a fresh charge arrives.
            /// </summary>
            public float Tail;
            public Light Light;
            /// <summary>
            /// The ball's local scale captured in Awake. Show always scales from this and never
            /// from the current scale, so shrinking does not compound.
            /// </summary>
            public Vector3 BallScale;
        }

        private static readonly Color ChamberWall = new Color(0.4f, 0.4f, 0.43f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int LevelId = Shader.PropertyToID("_Level");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int TailId = Shader.PropertyToID("_Tail");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        /// <summary>
        /// Rotor speed in degrees per second is IdleSpin plus ShotSpin times exp(-t times
        /// SpinFade). That is 1020 just after a shot and about 194 one second later.
        /// </summary>
        private const float IdleSpin = 120f;
        private const float ShotSpin = 900f;
        private const float SpinFade = 2.5f;
        /// <summary>
        /// Backward barrel travel in local units. It is reached linearly over KickTime and eased
        /// away over ReturnTime, so a kick lasts 0.39 s in all.
        /// </summary>
        private const float Recoil = 0.055f;
        private const float KickTime = 0.04f;
        private const float ReturnTime = 0.35f;
        /// <summary>
        /// Each time is the seconds for a full 0-to-1 sweep, because MoveTowards advances by dt
        /// divided by the time. A fresh charge lights fully within 0.15 + 0.3 + 0.08 = 0.53 s.
        /// </summary>
        private const float BallFillTime = 0.15f;
        private const float TubeFillTime = 0.3f;
        private const float CapFillTime = 0.08f;
        private const float FlushTime = 0.15f;
        private const float BallDarkTime = 0.06f;
        private const float LitEmission = 1.2f;
        private const float DarkEmission = 0.05f;
        /// <summary>
        /// A spent ball keeps 30% of its size and a plasma level of 0.15 rather than vanishing.
        /// </summary>
        private const float SpentBallScale = 0.3f;
        private const float SpentPlasmaLevel = 0.15f;
        private const float PlasmaIntensity = 1.6f;
        /// <summary>
        /// Show multiplies this by the model's world x scale.
        /// </summary>
        private const float LightRange = 0.13f;
        private const float LightIntensity = 6f;

        /// <summary>
        /// Index 0 is bank A and index 1 is bank B, and Awake colours them in that order.
        /// </summary>
        private readonly Charge[] _charges = new[] { new Charge { IsB = false }, new Charge { IsB = true } };
        /// <summary>
        /// These lists run in parallel: _barrelRest[i] is _barrel[i]'s local position at Awake, and
        /// every recoil offset is added to it.
        /// </summary>
        private readonly List<Transform> _barrel = new List<Transform>();
        private readonly List<Vector3> _barrelRest = new List<Vector3>();
        private Transform _rotor;
        private Renderer _chamber;
        private PortalShellGun _gun;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Static, so the ready message is logged once per run across all launchers.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Starts large so a new launcher spins at idle and shows no recoil until its first Fire.
        /// </summary>
        private float _sinceShot = 99f;

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
            _charges[0].Colour = PortalVisuals.ColourFor(ownedByViewer: true, isB: false);
            _charges[1].Colour = PortalVisuals.ColourFor(ownedByViewer: true, isB: true);

            // Inactive children are included. Every child named Barrel, BarrelBore or BarrelGlow
            // recoils together, while a repeated Rotor or Chamber keeps the last one found.
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "Rotor": _rotor = t; break;
                    case "Barrel":
                    case "BarrelBore":
                    case "BarrelGlow":
                        _barrel.Add(t);
                        _barrelRest.Add(t.localPosition);
                        break;
                    case "Chamber": _chamber = t.GetComponent<Renderer>(); break;
                }
                // Each transform is tested against both banks' names. One without a Renderer can't
                // be a ball, pipe or cap, so it is skipped.
                foreach (var c in _charges)
                {
                    string bank = c.IsB ? "B" : "A";
                    var r = t.GetComponent<Renderer>();
                    if (r == null)
                    {
                        continue;
                    }
                    if (t.name == "Charge" + bank)
                    {
                        c.Ball = r;
                        c.BallScale = t.localScale;
                    }
                    else if (t.name == "Pipe" + bank)
                    {
                        c.Pipe = r;
                    }
                    else if (t.name == "Cap" + bank)
                    {
                        c.Cap = r;
                    }
                }
            }

            // One light per ball, positioned at it.
            foreach (var c in _charges)
            {
                if (c.Ball != null)
                {
                    c.Light = ChamberLight(c);
                }
            }

            // The chamber wall colour is set once here, and Update never touches it.
            if (_chamber != null)
            {
                // Reading the renderer's own block replaces the shared block's contents, so values
                // set for another renderer don't carry over.
                _chamber.GetPropertyBlock(_block);
                _block.SetColor(ColorId, ChamberWall);
                _chamber.SetPropertyBlock(_block);
            }

            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Launcher: chamber lights ready (chamber walls " + (_chamber != null ? "found" : "MISSING") + ")");
            }
        }

        /// <summary>
        /// Creates an unshadowed per-pixel point light in the bank's colour, as a sibling of the
        /// ball. Show sets its range, intensity, culling and enabled state every frame.
        /// </summary>
        private static Light ChamberLight(Charge c)
        {
            var ball = c.Ball.transform;
            var go = new GameObject("ChamberLight" + (c.IsB ? "B" : "A"));
            // Passing false keeps local values, so the light sits exactly where the ball does in
            // their shared parent's space.
            go.transform.SetParent(ball.parent, false);
            go.transform.localPosition = ball.localPosition;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c.Colour;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            return light;
        }

        private void Start()
        {
            // When no ancestor has a PortalShellGun, _gun stays null and both banks read ready for
            // good.
            _gun = GetComponentInParent<PortalShellGun>();
        }

        // Called on each shot: restarts the spin-up and the recoil.
        public void Fire()
        {
            // Zeroing the timer restarts both the spin curve and the recoil curve in Update.
            _sinceShot = 0f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _sinceShot += dt;
            if (_rotor != null)
            {
                // Rotation is about the rotor's local z and is scaled by dt, so the speed holds at
                // any frame rate.
                _rotor.Rotate(0f, 0f, (IdleSpin + ShotSpin * Mathf.Exp(-_sinceShot * SpinFade)) * dt, Space.Self);
            }

            // Punch out, then ease back.
            float back = _sinceShot < KickTime
                ? _sinceShot / KickTime
                : 1f - Mathf.SmoothStep(0f, 1f, (_sinceShot - KickTime) / ReturnTime);
            // back rises from 0 to 1 over the first 0.04 s, then eases from 1 to 0 over the next
            // 0.35 s. At 0.02 s it is 0.5, which puts the barrel 0.0275 along local -z. SmoothStep
            // clamps its input, so after 0.39 s back stays 0.
            for (int i = 0; i < _barrel.Count; i++)
            {
                // A child destroyed since Awake is skipped instead of moved.
                if (_barrel[i] != null)
                {
                    _barrel[i].localPosition = _barrelRest[i] + Vector3.back * (Recoil * Mathf.Clamp01(back));
                }
            }

            foreach (var c in _charges)
            {
                // Without a gun the charge always reads ready.
                Step(c, _gun == null || _gun.ChargeReady(c.IsB), dt);
                // Show runs right after Step, so the renderers show this frame's levels.
                Show(c);
            }
        }

        // Ready: the ball fills, then the pipe, then the cap. Spent: the ball darkens and a tail
        // flushes the pipe before the cap goes dark.
        private static void Step(Charge c, bool ready, float dt)
        {
            // A fresh charge: the pipe starts filling again from empty.
            bool freshCharge = ready && !c.WasReady;
            // WasReady is updated before the levels move, so the reset fires only on the one frame
            // that ready turns true.
            c.WasReady = ready;
            if (freshCharge)
            {
                // Only Fill and Tail reset. The ball regrows from wherever it shrank to, and the
                // cap keeps its level until the refilled pipe lets it rise.
                c.Fill = 0f;
                c.Tail = 0f;
            }

            if (ready)
            {
                c.BallLevel = Mathf.MoveTowards(c.BallLevel, 1f, dt / BallFillTime);
                // MoveTowards lands exactly on 1, so this test is met. At 60 fps each frame adds
                // about 0.11, and the ball is full after 9 frames.
                if (c.BallLevel >= 1f)
                {
                    c.Fill = Mathf.MoveTowards(c.Fill, 1f, dt / TubeFillTime);
                }

                // The cap lights only once the pipe is full.
                if (c.Fill >= 1f)
                {
                    c.CapLevel = Mathf.MoveTowards(c.CapLevel, 1f, dt / CapFillTime);
                }
            }
            else
            {
                // The ball darkens over 0.06 s while the tail flushes over 0.15 s. Fill is left
                // unchanged while spent.
                c.BallLevel = Mathf.MoveTowards(c.BallLevel, 0f, dt / BallDarkTime);
                // The tail flushes the pipe first; the cap goes dark after it.
                c.Tail = Mathf.MoveTowards(c.Tail, 1f, dt / FlushTime);
                if (c.Tail >= 1f)
                {
                    c.CapLevel = Mathf.MoveTowards(c.CapLevel, 0f, dt / CapFillTime);
                }
            }
        }

        private void Show(Charge c)
        {
            if (c.Ball != null)
            {
                // Scale runs from 30% of the rest scale at level 0 to full at level 1, so a
                // BallLevel of 0.5 gives 0.65 times the rest scale.
                c.Ball.transform.localScale = c.BallScale * Mathf.Lerp(SpentBallScale, 1f, c.BallLevel);
                c.Ball.GetPropertyBlock(_block);
                _block.SetColor(ColorId, c.Colour);
                _block.SetFloat(LevelId, Mathf.Lerp(SpentPlasmaLevel, 1f, c.BallLevel));
                _block.SetFloat(IntensityId, PlasmaIntensity);
                c.Ball.SetPropertyBlock(_block);
            }

            if (c.Light != null)
            {
                c.Light.cullingMask = 1 << gameObject.layer; // only this gun's own layer
                c.Light.range = LightRange * transform.lossyScale.x; // sized with the model's scale
                // A full ball gives an intensity between 5.4 and 6.36, and a fresh random factor
                // is drawn each frame.
                c.Light.intensity = LightIntensity * c.BallLevel * Random.Range(0.9f, 1.06f); // a slight flicker
                c.Light.enabled = c.BallLevel > 0.02f; // off once the ball is dark
            }

            if (c.Pipe != null)
            {
                c.Pipe.GetPropertyBlock(_block);
                _block.SetColor(ColorId, c.Colour);
                // Fill and Tail are passed raw, and how the pipe draws them is left to its shader.
                _block.SetFloat(FillId, c.Fill);
                _block.SetFloat(TailId, c.Tail);
                c.Pipe.SetPropertyBlock(_block);
            }

            if (c.Cap != null)
            {
                c.Cap.GetPropertyBlock(_block);
                // Emission runs from 0.05 to 1.2 times the bank colour and the base colour from
                // 0.2 to 1 times; at CapLevel 0.5 these are 0.625 and 0.6. Multiplying a Color
                // scales its alpha as well.
                _block.SetColor(EmissionId, c.Colour * Mathf.Lerp(DarkEmission, LitEmission, c.CapLevel));
                _block.SetColor(ColorId, c.Colour * Mathf.Lerp(0.2f, 1f, c.CapLevel));
                // The cap's texture scrolls slowly.
                _block.SetVector(MainTexStId, new Vector4(1f, 1f, Time.time * 0.07f, Time.time * 0.045f));
                c.Cap.SetPropertyBlock(_block);
            }
        }
    }
}
