/*
 * Enforces a ground rule for the local player around a border plane given by a point and a normal:
 * touching ground on the enemy side, or inside a band around the plane while it closes, kills the
 * player. Tick runs each frame. It resets everything when no border is set, logs each new border,
 * drives the two Closing sounds, and arms the rule for the current body once a round has started
 * or in the exploration map. Controller hits, or a downward sphere cast when no hit has reported
 * ground for more than two frames, feed Touch, which may call Die to report the death once per
 * body.
 */
using System;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>The Territory split: front groundings and the Closing squeeze.</summary>
    internal static class TerritoryClient
    {
        // cos(80°) — walkable ground only.
        public const float GroundCos = 0.17365f;

        /// <summary>
        /// A contact within 0.02 of the plane on either side neither ends the grace period nor
        /// kills.
        /// </summary>
        private const float BorderTolerance = 0.02f;
        /// <summary>
        /// Grace period used only when the rule starts with the player already on enemy ground.
        /// </summary>
        private const float SpawnGraceSeconds = 8f;
        private const float WarningSeconds = 10f;

        static ModeState State
        {
            get { return ModeClient.State; }
        }

        /// <summary>
        /// Signed distance along the normal. For example, with the border at the origin and normal
        /// (0,0,1), the point (0,0,5) gives 5 and (0,0,-2) gives -2.
        /// </summary>
        public static float Distance(Vector3 point)
        {
            return Vector3.Dot(point - State.BorderPoint, State.BorderNormal);
        }

        /// <summary>+1 front, -1 back, 0 is the watcher or not on the list yet.</summary>
        public static int LocalSide()
        {
            int id = ModePlayers.LocalId();
            // A negative id means there is no local player, so there is no side.
            if (id < 0) { return 0; }
            if (State.BorderFront.Contains(id)) { return 1; }
            return State.BorderBack.Contains(id) ? -1 : 0;
        }

        public static void Tick()
        {
            ModeState state = State;
            // Clearing this state makes the next border log again and restarts Closing detection
            // from zero.
            if (!state.BorderSet)
            {
                _ruleOn = false;
                _ruleBody = null;
                _closingSeen = 0;
                _borderLogged = null;
                return;
            }
            // Logs once per distinct border; _borderLogged only acts as a flag.
            if (_borderLogged == null || state.BorderPoint != _loggedPoint || state.BorderNormal != _loggedNormal)
            {
                _loggedPoint = state.BorderPoint;
                _loggedNormal = state.BorderNormal;
                _borderLogged = "logged";
                int side = LocalSide();
                Plugin.Log.LogInfo(string.Format(
                    "Territory: Border at {0:F1}, facing {1:F2}; my Home ground is {2}",
                    state.BorderPoint, state.BorderNormal,
                    side > 0 ? "in front of it" : side < 0 ? "behind it" : "neither side (watching)"));
            }
            // Sounds run before the body checks, so announcements play even with no local body or
            // ground rule.
            Sounds(state);

            FirstPersonController body = GameAccess.LocalPlayer();
            bool rule = state.GroundRule && body != null
                && (GameAccess.RoundHasStarted(body) || GameAccess.InExplorationMap());
            // The rule restarts when it turns on or when the body changes, for example after a new
            // controller spawns.
            if (rule && (!_ruleOn || body != _ruleBody)) { StartRule(body); }
            _ruleOn = rule;
            _ruleBody = rule ? body : null;
            if (!rule) { return; }

            // When no controller hit has reported ground for a few frames,
            // a short sphere cast under the feet finds the ground they stand on.
            CharacterController controller = body.characterController;
            // Example: if the last hit was on frame 100, the probe first runs on frame 103.
            if (controller != null && controller.isGrounded && Time.frameCount - _lastHitFrame > 2)
            {
                ProbeGround(body, controller);
            }
        }

        static void StartRule(FirstPersonController body)
        {
            // Clearing _deadBody lets the new body die again, and resetting _lastHitFrame delays
            // the first probe.
            _deadBody = null;
            _graceUntil = 0;
            _lastHitFrame = Time.frameCount;
            int side = LocalSide();
            // A negative product means the body starts on the enemy side of the plane.
            if (side != 0 && Distance(body.transform.position) * side < 0)
            {
                _graceUntil = Time.time + SpawnGraceSeconds;
                Plugin.Log.LogInfo(string.Format(
                    "Territory: the fight starts with my player on Enemy ground; it will not kill for {0:0} s or until I touch Home ground", SpawnGraceSeconds));
            }
            else
            {
                Plugin.Log.LogInfo("Territory: ground rule on");
            }
        }

        internal static void OnControllerHit(FirstPersonController body, ControllerColliderHit hit)
        {
            // Ignores hits while the rule is off or for any body other than the one the rule
            // started with.
            if (!_ruleOn || hit == null || body != _ruleBody) { return; }
            // Normals with y below cos(80°) are walls or steeper slopes, not ground.
            if (hit.normal.y < GroundCos) { return; }
            if (hit.collider != null && hit.collider.GetComponentInParent<FirstPersonController>() != null)
            {
                return; // another player is not ground
            }
            _lastHitFrame = Time.frameCount;
            Touch(body, hit.point);
        }

        /// <summary>
        /// Shared buffer; hits beyond 16 are dropped by the non-alloc cast.
        /// </summary>
        private static readonly RaycastHit[] ProbeHits = new RaycastHit[16];

        static void ProbeGround(FirstPersonController body, CharacterController controller)
        {
            Bounds b = controller.bounds;
            // The sphere is 90% of the controller radius, with a floor of 0.05. The cast starts a
            // radius plus 0.1 above the bottom of the bounds and travels 0.25 plus skinWidth, on
            // all layers, ignoring triggers.
            float radius = Mathf.Max(0.05f, controller.radius * 0.9f);
            int n = Physics.SphereCastNonAlloc(
                new Vector3(b.center.x, b.min.y + radius + 0.1f, b.center.z), radius, Vector3.down,
                ProbeHits, 0.25f + controller.skinWidth, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 at = default(Vector3);
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = ProbeHits[i];
                // Zero-distance hits are skipped (shapes already overlapping at the start), and
                // only the nearest qualifying hit is kept.
                if (hit.collider == null || hit.distance <= 0 || hit.distance >= best) { continue; }
                if (hit.normal.y < GroundCos) { continue; }
                if (hit.collider.GetComponentInParent<FirstPersonController>() != null) { continue; }
                best = hit.distance;
                at = hit.point;
                found = true;
            }
            if (found)
            {
                Touch(body, at);
            }
        }

        static bool _ruleOn;
        static float _graceUntil;
        static FirstPersonController _ruleBody;
        static FirstPersonController _deadBody;
        static int _lastHitFrame;

        /// <summary>
        /// Returns -1 with no Closing, and infinity once Closing is 2 or more, or when the phase
        /// has no usable timer, so then every ground touch kills. Otherwise the band grows
        /// linearly: with a reach of 20, ClosingTime 60 and 45 s remaining, it is 20 × 0.25 = 5.
        /// </summary>
        public static float NoMansLandReach()
        {
            ModeState state = State;
            if (state.Closing == 0) { return -1f; }
            if (state.Closing >= 2 || !state.PhaseRunning || state.ClosingTime <= 0f) { return float.PositiveInfinity; }
            return state.BorderReach * Mathf.Clamp01(1f - ModeClient.PhaseRemaining / state.ClosingTime);
        }

        static void Touch(FirstPersonController body, Vector3 point)
        {
            // After dying, this body ignores touches until StartRule clears _deadBody.
            if (body == _deadBody) { return; }
            float dist = Distance(point);
            float noMansLandReach = NoMansLandReach();
            // The band is checked before the side, so a watcher with side 0 can still die in it.
            if (noMansLandReach >= 0f && Mathf.Abs(dist) <= noMansLandReach)
            {
                Die(body, "No man's land", point);
                return;
            }
            int side = LocalSide();
            if (side == 0) { return; }
            float signed = dist * side;
            // Touching Home ground ends any spawn grace for good.
            if (signed > BorderTolerance)
            {
                _graceUntil = 0;
                return;
            }
            // Enemy ground kills only once the grace time has passed; a zero grace time kills at
            // once.
            if (signed < -BorderTolerance && Time.time >= _graceUntil)
            {
                Die(body, "Enemy ground", point);
            }
        }

        static void Die(FirstPersonController body, string ground, Vector3 point)
        {
            PlayerHealth health = body.GetComponent<PlayerHealth>();
            // An already dead player is not reported again.
            if (health != null && health.sync___get_value_health() <= 0) { return; }
            _deadBody = body;
            Plugin.Log.LogInfo(string.Format(
                "Territory: my player touched {0} at {1:F1} ({2:0.00} m from the Border) and is out of the Take", ground, point, Distance(point)));
            string log = null;
            // Builds a colored kill-feed line; any failure leaves it null and the death still goes
            // through.
            try
            {
                PauseManager pm = PauseManager.Instance;
                ClientInstance client = ClientInstance.Instance;
                if (pm != null && client != null)
                {
                    log = "<b><color=#" + pm.selfNameLogColor + ">" + client.PlayerNameTag + "</color></b> touched " + ground;
                }
            }
            catch (Exception) { }
            // The request type is picked by comparing the ground label string.
            ModeNet.SendRequest(ground == "No man's land" ? ModeRequest.GroundNoMansLand : ModeRequest.GroundEnemy, 0);
            ModeClient.DieNow(log);
        }

        // The two announcements: the Closing warning and the Closing start.
        static int _armedSerial = -1;
        /// <summary>
        /// A warning is armed only while more than 10 s remain in a "Closing in" phase, so joining
        /// with less time left plays nothing. _warnedSerial limits the warning to one per phase
        /// serial.
        /// </summary>
        static int _warnedSerial = -1;

        static void Sounds(ModeState state)
        {
            if (state.PhaseRunning && state.PhaseName == "Closing in")
            {
                if (ModeClient.PhaseRemaining > WarningSeconds)
                {
                    _armedSerial = state.PhaseSerial;
                }
                else if (_armedSerial == state.PhaseSerial && _warnedSerial != state.PhaseSerial)
                {
                    _warnedSerial = state.PhaseSerial;
                    Plugin.Log.LogInfo("Territory: 10 seconds to Closing");
                    Play(true);
                }
            }
            else
            {
                _armedSerial = _warnedSerial = -1;
            }
            // The start sound plays only on the change from 0 to 1; other changes are just
            // recorded.
            if (state.Closing == _closingSeen) { return; }
            if (state.Closing == 1 && _closingSeen == 0)
            {
                Plugin.Log.LogInfo("Territory: Closing started");
                Play(false);
            }
            _closingSeen = state.Closing;
        }

        /// <summary>
        /// Looked up by name through reflection; if it is null or holds no clip, genericMenuClip is
        /// used instead.
        /// </summary>
        static readonly FieldInfo StartMatchClip = AccessTools.Field(typeof(PauseManager), "startMatchClip");

        static void Play(bool warning)
        {
            try
            {
                SoundManager sm = SoundManager.Instance;
                PauseManager pm = PauseManager.Instance;
                if (sm == null || pm == null) { return; }
                if (warning)
                {
                    // The warning uses genericMenuClip, falling back to pressMenuClip.
                    AudioClip clip = pm.genericMenuClip != null ? pm.genericMenuClip : pm.pressMenuClip;
                    if (clip != null) { sm.PlaySound(clip); }
                    return;
                }
                // A new round reads the same as everywhere else.
                AudioClip start = StartMatchClip == null ? null : StartMatchClip.GetValue(pm) as AudioClip;
                if (start == null) { start = pm.genericMenuClip; }
                if (start != null) { sm.PlaySound(start); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Territory: could not play a Closing sound: " + e.Message);
            }
        }

        /// <summary>
        /// The last Closing value seen, reset to 0 whenever the border is cleared.
        /// </summary>
        static byte _closingSeen;
        static string _borderLogged;
        static Vector3 _loggedPoint;
        static Vector3 _loggedNormal;
    }
}
