using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun
{
    // Carries the local player through a Linked Portal. Each frame the capsule centre is checked
    // against every Linked Portal open to the local Dimension; a player moving into a Portal and
    // within reach of its plane is moved to the exit Portal, with view and velocity turned along,
    // and pushed out at least MinExitSpeed along the exit Normal, never slower than the entry.
    //
    // Close-range Portals on walls: in front of a wall Portal the capsule radius is shrunk to
    // ThinRadius so the player can reach the surface; around the game's move the skin is made
    // thinner and the height grown to match. Afterwards the radius grows back at RadiusGrowth m/s.
    // A player pushing into a wall Portal while held short of it for BlockedFrames frames is
    // carried through anyway.
    internal static class Traversal
    {
        private const float MinExitSpeed = 3f;
        private const float EnterMargin = 0.2f;
        private const float MinEnterSpeed = 0.2f;
        private const int VelocityHistory = 3;
        private const float ThinRadius = 0.05f;
        private const float ThinSkin = 0.03f;
        private const float MaxThinSlope = 0.5f;
        private const float TouchSlack = 0.05f;
        private const float ApproachMargin = 0.3f;
        private const float BlockedSlack = 0.3f;
        private const int BlockedFrames = 4;
        private const float RadiusGrowth = 2f;

        private static ConfigEntry<bool> _closeRange;

        // the most recent frames' net velocities, newest first
        private static readonly Vector3[] RecentVelocity = new Vector3[VelocityHistory];
        // the game's capsule radius while the capsule is thin or growing back
        private static float _fullRadius = -1f;
        private static FirstPersonController _player;
        private static int _recentCount = 0;
        private static Portal _ignoredExit;

        private static CharacterController _thinController;
        private static bool _thin;
        private static bool _moveOverride;
        private static float _gameSkin;
        private static float _gameHeight;
        private static bool _thinLogged;

        // a player held short of a wall Portal while pushing into it
        private static Portal _blockedPortal;
        private static float _blockedDepth;
        private static int _blockedCount;

        private const float CatapultLift = 0.35f;     // wall catapult: straight out, plus this upwards

        public static void Init(ConfigFile config)
        {
            _closeRange = config.Bind("Traversal", "CloseRangePortals", true,
                "Walk right up to a Linked Portal on a wall and go through at its surface. Off: the wall keeps you more than half a metre away and Traversal starts there.");
            Plugin.Log.LogInfo("Traversal: close-range Portals " + (_closeRange.Value ? "on" : "off"));
        }

        public static void Reset()
        {
            _ignoredExit = null;
            _recentCount = 0;
            _blockedPortal = null;
            _blockedCount = 0;
        }

        public static void Tick()
        {
            FirstPersonController p = GameAccess.LocalPlayer();
            if (p != _player)
            {
                // The previous player's controller is put back to its full capsule before another
                // player is followed.
                RestoreCapsule();
                _player = p;
                Reset();
            }
            if (p == null)
            {
                return;
            }
            CharacterController cc = p.characterController;
            if (cc == null || !cc.enabled || DebugCommands.VisualTest)
            {
                // A disabled controller or the visual test drops any thin capsule at once, with no
                // growing back.
                Reset();
                RestoreCapsule();
                return;
            }

            // net velocity: own move direction plus the added forces
            Vector3 v = p.moveDirection + p.forceAdded
                      + GameAccess.BForceFinal.Invoke(p) + p.customForceFinal;
            bool thin = false;

            IReadOnlyList<Portal> allPortals = PortalManager.All;
            if (allPortals.Count > 0)
            {
                // capsule centre in world space
                Vector3 pos = p.transform.TransformPoint(cc.center);
                // The game's radius, even while thin, so the approach and entry tests do not
                // shrink along with the capsule.
                float fullRadius = FullRadius(cc);

                bool blocked = false;
                Dimension localDim = Dimensions.OfLocal;
                for (int i = 0; i < allPortals.Count; i++)
                {
                    Portal portal = allPortals[i];
                    if (!portal.IsLinked || !portal.OpenTo(localDim))
                    {
                        continue;
                    }

                    Vector3 normal = portal.Pose.Normal;
                    Vector3 local = portal.Pose.ToLocal(pos);
                    bool thinFace = CanThin(portal);
                    // The depth at which the capsule surface meets the plane: a wall Portal with
                    // radius 0.5 and skin 0.08 gives 0.58 m, and the thin capsule 0.05 + 0.03 =
                    // 0.08 m.
                    float inRange = thinFace
                        ? Reach(cc, normal, ThinRadius) + ThinSkin
                        : Reach(cc, normal, fullRadius) + cc.skinWidth;
                    float lenience = thinFace ? TouchSlack : EnterMargin;
                    if (portal == _ignoredExit)
                    {
                        // The exit just used is skipped until the player is more than 0.5 m behind
                        // it, more than 0.1 m past the entry range, or outside its bounds with a
                        // 1.1 margin, so they are not carried straight back.
                        if (local.z < -0.5f || local.z > inRange + lenience + 0.1f || !portal.Dims.Inside(local, 1.1f))
                        {
                            _ignoredExit = null;
                        }
                        else
                        {
                            // In front of the ignored exit the capsule stays thin, so it does not
                            // grow back inside the wall.
                            thin |= thinFace;
                            continue;
                        }
                    }
                    if (local.z < -0.5f || !portal.Dims.Inside(local, 1f))
                    {
                        continue;
                    }
                    // Thinning starts 0.3 m before the full capsule would touch, so the radius is
                    // already small when the wall would stop the player.
                    if (thinFace && local.z <= Reach(cc, normal, fullRadius) + cc.skinWidth + ApproachMargin)
                    {
                        thin = true;
                    }

                    // the fastest velocity into the Portal over the last few frames
                    Vector3 bestV = BestEnteringVelocity(v, normal);
                    float entryDot = -Vector3.Dot(bestV, normal);
                    // not moving into the Portal: no traversal
                    if (entryDot < MinEnterSpeed)
                    {
                        continue;
                    }
                    // a wall Portal also takes a player who would reach its plane within this frame
                    bool enters = local.z <= inRange + lenience + (thinFace ? entryDot * Time.deltaTime : 0f);
                    // Only within 0.3 m past the entry range, and not on frames with no time step.
                    if (!enters && thinFace && local.z <= inRange + BlockedSlack && Time.deltaTime > 0)
                    {
                        // pushing in but hardly getting closer: after a few such frames, go through anyway
                        float inwardSpeed = -Vector3.Dot(v, normal);
                        // A frame counts when the same Portal is pushed at 0.2 m/s or more and the
                        // player got closer by under a quarter of the expected distance (4 m/s at
                        // 60 fps expects 0.067 m, so under 0.017 m counts); any other frame starts
                        // the count again.
                        _blockedCount = portal == _blockedPortal && inwardSpeed >= MinEnterSpeed && _blockedDepth - local.z < (0.25f * inwardSpeed) * Time.deltaTime
                            ? _blockedCount + 1 : 0;
                        _blockedPortal = portal;
                        _blockedDepth = local.z;
                        blocked = true;
                        if (_blockedCount >= BlockedFrames)
                        {
                            Plugin.Log.LogInfo($"Traversal: held {local.z:F2} m short of Portal {portal.RoleName} while pushing in; going through anyway");
                            enters = true;
                        }
                    }
                    if (!enters)
                    {
                        continue;
                    }

                    // A door Portal refuses a local player in Real while locked.
                    if (portal.IsDoor && Dimensions.OfLocal == Dimension.Real && Dimensions.LocalLocked)
                    {
                        DimensionHud.Refuse();
                        continue;
                    }
                    Traverse(p, cc, portal, portal.Partner, pos, bestV);
                    // Reset clears _ignoredExit, so the exit has to be set after it.
                    Reset(); // a crossing is a single-frame event
                    _ignoredExit = portal.Partner;
                    if (portal.IsDoor)
                    {
                        DimensionNet.Crossed();
                    }
                    // Returning here skips the capsule update and the velocity history this frame;
                    // Traverse has set the capsule already.
                    return;
                }
                if (!blocked)
                {
                    // No wall Portal held the player this frame, so the blocked count starts
                    // again.
                    _blockedPortal = null;
                    _blockedCount = 0;
                }
            }

            UpdateCapsule(cc, thin);

            // The history stays newest first, and the oldest entry is dropped.
            for (int i = VelocityHistory - 1; i > 0; i--)
            {
                RecentVelocity[i] = RecentVelocity[i - 1];
            }
            RecentVelocity[0] = v;
            if (_recentCount < VelocityHistory)
            {
                _recentCount++;
            }
        }

        // close-range Portals on walls (not floors or ceilings)
        private static bool CanThin(Portal portal)
        {
            return _closeRange != null && _closeRange.Value
                && Mathf.Abs(portal.Pose.Normal.y) <= MaxThinSlope;
        }

        // the game's capsule radius, also while the capsule is thin
        private static float FullRadius(CharacterController cc)
        {
            // The stored radius applies only to the controller that was thinned.
            return _fullRadius > 0f && cc == _thinController ? _fullRadius : cc.radius;
        }

        private static void MakeThin(CharacterController cc)
        {
            // First thinning, or a new controller: the old one is put back and the game's radius
            // stored before it is shrunk.
            if (_fullRadius <= 0 || cc != _thinController)
            {
                RestoreCapsule();
                _thinController = cc;
                _fullRadius = cc.radius;
                if (!_thinLogged)
                {
                    _thinLogged = true;
                    Plugin.Log.LogInfo($"Traversal: close to a wall Portal, capsule radius {_fullRadius:F2} -> {ThinRadius:F2} m and skin {cc.skinWidth:F2} -> {ThinSkin:F2} m while in front of it (logged once)");
                }
            }
            if (cc.radius != ThinRadius)
            {
                cc.radius = ThinRadius;
            }
            _thin = true;
        }

        // grows the capsule's radius back toward the game's value once no wall Portal is near
        private static void UpdateCapsule(CharacterController cc, bool thin)
        {
            if (thin)
            {
                MakeThin(cc);
                return;
            }
            _thin = false;
            if (_fullRadius <= 0)
            {
                return;
            }
            if (cc != _thinController)
            {
                RestoreCapsule();
                return;
            }
            // From 0.05 back to 0.5 m at 2 m/s takes 0.225 s.
            float radius = Mathf.MoveTowards(cc.radius, _fullRadius, RadiusGrowth * Time.deltaTime);
            cc.radius = radius;
            if (radius >= _fullRadius)
            {
                // -1 marks the capsule as back at full size.
                _fullRadius = -1;
            }
        }

        // puts the thin capsule's radius, skin and height back at the game's values at once
        private static void RestoreCapsule()
        {
            _thin = false;
            if (_thinController != null)
            {
                // Skin and height are swapped only during a move, so they are put back only then.
                if (_moveOverride)
                {
                    _thinController.skinWidth = _gameSkin;
                    _thinController.height = _gameHeight;
                }
                if (_fullRadius > 0f)
                {
                    _thinController.radius = _fullRadius;
                }
            }
            _moveOverride = false;
            _fullRadius = -1f;
            _thinController = null;
        }

        // around the game's ApplyFinalMovements: while the capsule is thin, the move runs with the
        // thin skin and the height grown by the skin difference; both are put back afterwards
        public static void BeforeMove(FirstPersonController player)
        {
            // The swap runs once per move and only for the followed local player.
            if (!_thin || _moveOverride || player != _player)
            {
                return;
            }
            CharacterController cc = player.characterController;
            if (cc == null || cc != _thinController || cc.skinWidth <= ThinSkin)
            {
                return;
            }
            _gameSkin = cc.skinWidth;
            _gameHeight = cc.height;
            // The height grows by twice the skin removed, so the reach of capsule plus skin stays
            // the same: skin 0.08 → 0.03 adds 0.1 m.
            cc.height = _gameHeight + 2f * (_gameSkin - ThinSkin);
            cc.skinWidth = ThinSkin;
            _moveOverride = true;
        }

        public static void AfterMove(FirstPersonController player)
        {
            if (!_moveOverride || player != _player)
            {
                return;
            }
            _moveOverride = false;
            CharacterController cc = player.characterController;
            if (cc == null)
            {
                return;
            }
            cc.skinWidth = _gameSkin;
            cc.height = _gameHeight;
        }

        // capsule half-reach along a direction with the given radius: half the height along the
        // vertical, the radius across
        internal static float Reach(CharacterController cc, Vector3 dir, float radius)
        {
            // Half the height is never below the radius. With height 2 and radius 0.5, vertical
            // gives 1.0, horizontal 0.5, and 45 degrees about 0.85.
            float half = Mathf.Max(cc.height * 0.5f, radius);
            return radius + (half - radius) * Mathf.Abs(dir.normalized.y);
        }

        // the fastest net velocity into the Portal among the current frame and the last few
        private static Vector3 BestEnteringVelocity(Vector3 current, Vector3 normal)
        {
            Vector3 best = current;
            float bestDot = -Vector3.Dot(current, normal);
            // Only the frames recorded since the last Reset are compared.
            for (int i = 0; i < _recentCount; i++)
            {
                float dot = -Vector3.Dot(RecentVelocity[i], normal);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = RecentVelocity[i];
                }
            }
            return best;
        }

        // Moves the player from the entry Portal to a free spot in front of the exit Portal, with
        // the position mirrored across the Portal, the view turned and the velocity pushed out
        // along the exit Normal.
        private static void Traverse(
            FirstPersonController player, CharacterController cc,
            Portal entry, Portal exit, Vector3 centre, Vector3 velocity)
        {
            PortalPose pe = entry.Pose;
            PortalPose px = exit.Pose;
            Quaternion turn = PortalMaths.Turn(pe, px);

            bool thinExit = CanThin(exit);
            if (thinExit)
            {
                MakeThin(cc);
            }
            else
            {
                // A floor or ceiling exit leaves the capsule at its current size; UpdateCapsule
                // grows it back on later frames.
                _thin = false;
            }
            float fullRadius = FullRadius(cc);

            // position: mirrored across the Portal, kept inside the exit Portal's bounds and just
            // clear of its plane
            Vector3 local = pe.ToLocal(centre);
            // Just past the touching depth: 2 cm for the thin capsule, 8 cm for the full one.
            float through = thinExit ? Reach(cc, px.Normal, ThinRadius) + ThinSkin + 0.02f
                                     : Reach(cc, px.Normal, fullRadius) + cc.skinWidth + 0.08f;
            // x is negated to mirror the spot across the Portal; the clamp keeps the capsule's
            // extent inside the exit's bounds.
            Vector2 onPlane = exit.Dims.ClampInside(new Vector2(-local.x, local.y),
                Reach(cc, px.Rotation * Vector3.right, fullRadius),
                Reach(cc, px.Up, fullRadius));
            Vector3 exitLocal = new Vector3(onPlane.x, onPlane.y, through);
            // FindFreeSpot gives a capsule centre; the centre's offset is taken off to get the
            // transform position.
            Vector3 newPos = FindFreeSpot(cc, px, exitLocal, thinExit ? ThinRadius : fullRadius) - (centre - player.transform.position);

            // view: the look direction turned with the Portals; looking straight up or down after
            // the turn takes the heading from the turned up direction instead
            float yaw = player.transform.eulerAngles.y;
            Quaternion lookIn = Quaternion.Euler(player.rotationX, yaw, 0f);
            Vector3 forwardOut = turn * (lookIn * Vector3.forward);
            Vector3 planarOut = new Vector3(forwardOut.x, 0f, forwardOut.z);
            float newYaw, newPitch;
            // A horizontal length under 0.05 means looking within about 3 degrees of straight up
            // or down.
            if (planarOut.sqrMagnitude < 0.0025f)
            {
                Vector3 upOut = turn * (lookIn * Vector3.up);
                // Looking up takes the heading opposite the turned up direction; looking down
                // takes it along it.
                planarOut = forwardOut.y > 0f ? new Vector3(-upOut.x, 0f, -upOut.z) : new Vector3(upOut.x, 0f, upOut.z);
            }
            if (planarOut.sqrMagnitude > 1e-6f)
            {
                newYaw = Mathf.Atan2(planarOut.x, planarOut.z) * Mathf.Rad2Deg;
            }
            else
            {
                newYaw = yaw;
            }
            // A view pointing upwards gives a negative pitch, clamped to the game's look limits.
            newPitch = -Mathf.Asin(Mathf.Clamp(forwardOut.y, -1f, 1f)) * Mathf.Rad2Deg;
            newPitch = Mathf.Clamp(newPitch, -GameAccess.UpperLookLimit.Invoke(player), GameAccess.LowerLookLimit.Invoke(player));

            // speed: turned with the Portals and pushed out along the exit Normal
            Vector3 newVelocity = PortalMaths.PushOut(turn * velocity, px.Normal, MinExitSpeed);

            Move(player, newPos, newYaw, newPitch, newVelocity);
            Plugin.Log.LogInfo($"Traversal {entry.RoleName}->{exit.RoleName}: speed {velocity.magnitude:F1} -> {newVelocity.magnitude:F1} m/s, yaw {yaw:F0} -> {newYaw:F0}, in at {local.z:F2} m from the surface, out at {through:F2} m");
        }

        public static bool Catapult(FirstPersonController player, Portal exit, float speed)
        {
            return Catapult(player, exit.Pose, exit, speed, "Headshot Warp");
        }

        // Throws the player out of a Portal at the given speed: along its Normal, and from a wall
        // Portal facing straight out with a little lift.
        public static bool Catapult(FirstPersonController player, PortalPose to, Portal exit, float speed, string why)
        {
            CharacterController cc = player != null ? player.characterController : null;
            if (cc == null || !cc.enabled)
            {
                return false;
            }

            // A throw always starts from the full capsule, with no thin state or history left.
            RestoreCapsule();
            Reset();
            float radius = cc.radius;
            float through = Reach(cc, to.Normal, radius) + cc.skinWidth + 0.08f;
            Vector3 centre = player.transform.TransformPoint(cc.center);
            Vector3 newPos = FindFreeSpot(cc, to, new Vector3(0f, 0f, through), radius) - (centre - player.transform.position);

            bool wall = Mathf.Abs(to.Normal.y) <= MaxThinSlope;
            float yaw = player.transform.eulerAngles.y;
            float pitch = player.rotationX;
            Vector3 direction = to.Normal;
            if (wall)
            {
                Vector3 planar = new Vector3(to.Normal.x, 0f, to.Normal.z);
                if (planar.sqrMagnitude > 1e-6f)
                {
                    yaw = Mathf.Atan2(planar.x, planar.z) * Mathf.Rad2Deg;
                }
                pitch = 0f;
                // From a level wall Portal, a lift of 0.35 throws about 19 degrees above
                // horizontal.
                direction = (to.Normal + Vector3.up * CatapultLift).normalized;
            }

            Move(player, newPos, yaw, pitch, direction * speed);
            // The exit is ignored so the thrown player is not carried back into it.
            _ignoredExit = exit;
            Plugin.Log.LogInfo($"{why}: out of a Portal at {newPos:F2}, thrown at {speed:F1} m/s along {direction:F2}");
            return true;
        }

        // Places the player with the given view and sets their movement state to the given velocity.
        private static void Move(
            FirstPersonController player, Vector3 newPosition, float newYaw, float newPitch, Vector3 newVelocity)
        {
            player.transform.SetPositionAndRotation(newPosition, Quaternion.Euler(0f, newYaw, 0f));
            // The controller and the following physics queries see the new position in the same
            // frame.
            Physics.SyncTransforms(); // the physics see the new position at once

            player.rotationX = newPitch;
            if (player.playerCameraHolder != null)
            {
                // The camera's roll is kept; only the pitch is replaced.
                float roll = player.playerCameraHolder.transform.localEulerAngles.z;
                player.playerCameraHolder.transform.localRotation = Quaternion.Euler(newPitch, 0f, roll);
            }

            Vector3 forward = player.transform.TransformDirection(Vector3.forward);
            Vector3 right = player.transform.TransformDirection(Vector3.right);
            GameAccess.DirForward.Invoke(player) = forward;
            GameAccess.DirRight.Invoke(player) = right;

            // the move direction keeps the player's own input and takes the vertical speed; the
            // rest of the horizontal velocity becomes a force, with all other forces cleared
            Vector3 xz = forward * player.currentInput.x + right * player.currentInput.y;
            // The player's own input stays in moveDirection, which also carries all of the
            // vertical speed.
            player.moveDirection = new Vector3(xz.x, newVelocity.y, xz.z);

            // The horizontal speed left over beyond the input becomes the force: 8 m/s out with 5
            // m/s of input along it leaves 3 m/s.
            Vector3 forces = new Vector3(newVelocity.x - xz.x, 0f, newVelocity.z - xz.z);
            player.force = Vector3.zero;
            player.forceFactor = 0f;
            player.forceAdded = Vector3.zero;
            GameAccess.BFactor.Invoke(player) = 0f;
            GameAccess.BDirection.Invoke(player) = Vector3.zero;
            GameAccess.BForceFinal.Invoke(player) = Vector3.zero;

            if (player.customForceScript != null)
            {
                // With a custom force script, the force is written straight into its impact and
                // final force.
                GameAccess.Impact.Invoke(player.customForceScript) = forces;
                player.customForceFinal = forces;
            }
            else if (forces.sqrMagnitude > 0.04f)
            {
                // Otherwise BForce is applied only above 0.2 m/s (0.04 is 0.2 squared).
                player.BForce(forces.normalized, forces.magnitude, false, false, 5f, true);
            }
        }

        // Finds a free spot for the capsule in front of the exit Portal: the mapped spot, else
        // the Portal's centre line stepped out along the Normal and up, 10 cm at a time.
        private static Vector3 FindFreeSpot(CharacterController cc, PortalPose to, Vector3 exitLocal, float radius)
        {
            int mask = PortalPlacement.SolidMask(null);
            Vector3 exitWorld = to.ToWorld(exitLocal);
            if (CapsuleFree(cc, exitWorld, radius, mask))
            {
                return exitWorld;
            }

            // The search follows the Portal's centre line at the mapped depth: out from 0 to 1 m
            // and up from 0 to 0.4 m, 55 spots in all.
            Vector3 lineStart = to.ToWorld(new Vector3(0f, 0f, exitLocal.z));
            for (int i = 0; i <= 10; i++)
            {
                Vector3 outward = to.Normal * (i * 0.1f);
                for (int j = 0; j <= 4; j++)
                {
                    Vector3 candidate = lineStart + outward + Vector3.up * (j * 0.1f);
                    if (CapsuleFree(cc, candidate, radius, mask))
                    {
                        return candidate;
                    }
                }
            }

            Plugin.Log.LogWarning("Traversal: no free spot found in front of the exit Portal, using the default spot");
            // This fallback spot may overlap solid ground.
            return exitWorld;
        }

        private static bool CapsuleFree(CharacterController cc, Vector3 centre, float radius, int mask)
        {
            float half = Mathf.Max(cc.height * 0.5f, radius);
            Vector3 offset = Vector3.up * (half - radius);
            // Testing with 95% of the radius lets a capsule that only touches a surface count as
            // free.
            return !Physics.CheckCapsule(centre + offset, centre - offset, radius * 0.95f, mask, QueryTriggerInteraction.Ignore);
        }
    }
}
