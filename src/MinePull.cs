using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// With both of the player's own Mine Portals open, the one they are closest to draws them
  /// towards it and shoots them out of the other, faster the farther away they started, within
  /// four metres. Closeness is the distance from the player to the nearest point of the
  /// portal's opening.
  ///
  /// The move is driven: constant acceleration along a line to the portal, then a catapult out
  /// of its partner.
  /// </summary>
  internal static class MinePull
  {
    /// <summary>How close a player must be to a Mine Portal for it to draw them in.</summary>
    public const float Radius = 4f;

    /// <summary>The slowest speed out.</summary>
    private const float MinExitSpeed = 4f;

    /// <summary>The speed out from this many metres away; the gap itself is clamped to the radius.</summary>
    private const float ReferenceSpeed = 24f;
    /// <summary>
    /// At this gap the speed out is exactly ReferenceSpeed. Because gaps run up to Radius, t can
    /// pass 1 and the speed can pass ReferenceSpeed.
    /// </summary>
    private const float ReferenceGap = 3f;

    /// <summary>How sharply the speed climbs towards the far end of the field.</summary>
    private const float Steepness = 1.5f;

    private static float _accel;
    private static bool _active;
    private static Vector3 _from;
    private static Vector3 _to;
    private static float _start;
    private static float _length;
    private static float _exitSpeed;
    private static PortalPose _exitPose;
    private static Portal _exit;

    /// <summary>
    /// Starts a pull for the local player when all of these hold: both of the owner's portals
    /// exist, the nearer one is open to the local dimension, and the player is alive, free to move
    /// and within Radius of it.
    /// </summary>
    public static void Opened(GameObject owner)
    {
      if (DebugCommands.VisualTest)
      {
        return; // the firing-range portals must not throw the tester across the map
      }
      Portal close = PortalManager.Find(owner, false);
      Portal far = PortalManager.Find(owner, true);
      if (close == null || far == null)
      {
        return;
      }

      FirstPersonController local = GameAccess.LocalPlayer();
      CharacterController cc = local != null ? local.characterController : null;
      if (cc == null || !cc.enabled)
      {
        return;
      }
      PlayerHealth health = local.GetComponent<PlayerHealth>();
      if (health != null && health.sync___get_value_health() <= 0f)
      {
        return;
      }
      if (!local.sync___get_value_canMove())
      {
        return;
      }

      Vector3 at = local.transform.TransformPoint(cc.center);
      float gapClose = Gap(close, at);
      float gapFar = Gap(far, at);
      // From here on, close is the nearer portal.
      if (gapClose > gapFar)
      {
        Portal swap = close;
        close = far;
        far = swap;
      }
      // A portal that is not open to the local player's dimension does not pull them.
      if (!close.OpenTo(Dimensions.OfLocal))
      {
        return;
      }
      float gap = Mathf.Min(gapClose, gapFar);
      if (gap > Radius)
      {
        return;
      }
      if (!ClearLine(close, at, local))
      {
        return; // a wall between them bars the pull
      }

      // Off the surface, so the eased position is a place to stand and not one caught in a wall.
      float lift = Traversal.Reach(cc, close.Pose.Normal, cc.radius) + cc.skinWidth;
      _from = at;
      _to = close.Pose.ToWorld(new Vector3(0f, 0f, lift));
      _length = Vector3.Distance(_from, _to);

      // Farther away is faster out; the acceleration is the one that reaches that speed over the line.
      float t = Mathf.Clamp(gap, 0f, Radius) / ReferenceGap;
      // With t = gap / 3, a gap of 0 m gives 4 m/s and 3 m gives 24 m/s. The 4 m edge gives about
      // 4 + 20 × 1.54 ≈ 34.8 m/s.
      _exitSpeed = MinExitSpeed + (ReferenceSpeed - MinExitSpeed) * Mathf.Pow(t, Steepness);
      // This comes from v² = 2aL. The 5 cm floor keeps the divisor above zero. For example, 24 m/s
      // over 3 m is 96 m/s², reached in 0.25 s.
      _accel = _exitSpeed * _exitSpeed / (2f * Mathf.Max(_length, 0.05f));
      _exit = close.Partner;
      // The exit pose is saved now, so the throw leaves from where the exit was when the pull
      // began.
      _exitPose = _exit.Pose;
      _start = Time.time;
      _active = true;
      Plugin.Log.LogInfo(string.Format("Mine Pull: into Mine Portal {0} from {1:F1} m, out of {2} at {3:F1} m/s", close.RoleName, gap, _exit.RoleName, _exitSpeed));
      // A line under 5 cm is skipped outright, which also keeps Tick from dividing by a zero
      // length.
      if (_length < 0.05f)
      {
        Throw(local);
      }
    }

    /// <summary>Moves the player along the pull each frame and throws them out at the end.</summary>
    public static void Tick()
    {
      if (!_active)
      {
        return;
      }
      FirstPersonController local = GameAccess.LocalPlayer();
      CharacterController cc = local != null ? local.characterController : null;
      if (cc == null || !cc.enabled)
      {
        _active = false;
        return;
      }
      // d = ½at² reaches _length exactly when the speed reaches _exitSpeed.
      float t = Time.time - _start;
      float d = 0.5f * _accel * t * t;
      if (d >= _length)
      {
        Throw(local);
        return;
      }
      // Constant acceleration along the line, so the throw at the end is not a snap.
      Vector3 body = Vector3.Lerp(_from, _to, d / _length);
      // This is the offset from the capsule centre to the transform, so it is the centre that runs
      // along the line.
      Vector3 keep = local.transform.position - local.transform.TransformPoint(cc.center);
      local.transform.position = body + keep;
      // Lets physics queries later this frame see the moved transform.
      Physics.SyncTransforms();
      // Vertical speed is zeroed so that no built-up fall carries into the pull.
      local.moveDirection = new Vector3(local.moveDirection.x, 0f, local.moveDirection.z);
    }

    /// <summary>
    /// Ends the pull and catapults the player out of the pose saved at the start. exit stays null
    /// when that portal is no longer among the open ones.
    /// </summary>
    private static void Throw(FirstPersonController player)
    {
      _active = false;
      Portal exit = null;
      foreach (Portal candidate in PortalManager.All)
      {
        if (ReferenceEquals(candidate, _exit))
        {
          exit = candidate;
        }
      }
      Traversal.Catapult(player, _exitPose, exit, _exitSpeed, "Mine Pull");
    }

    public static void Reset()
    {
      _active = false;
    }

    /// <summary>How far the point is from the portal's opening, in metres; 0 means it is in it.</summary>
    private static float Gap(Portal portal, Vector3 point)
    {
      Vector3 local = portal.Pose.ToLocal(point);
      // Up to 20 cm behind the plane still counts, so a player standing across it is not missed.
      if (local.z < -0.2f)
      {
        return float.PositiveInfinity; // behind it is not a way in
      }
      // Clamping into the opening gives its nearest point. Inside the opening, the gap is just the
      // depth.
      Vector2 nearest = portal.Dims.ClampInside(new Vector2(local.x, local.y), 0f, 0f);
      Vector3 edge = new Vector3(nearest.x, nearest.y, 0f);
      return Vector3.Distance(local, edge);
    }

    /// <summary>
    /// Returns true when nothing solid except the player's own colliders lies between the point and
    /// 15 cm in front of the opening.
    /// </summary>
    private static bool ClearLine(Portal portal, Vector3 from, FirstPersonController player)
    {
      Vector3 to = portal.Pose.ToWorld(new Vector3(0f, 0f, 0.15f));
      int mask = PortalPlacement.SolidMask(null);
      RaycastHit[] hits = Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), mask, QueryTriggerInteraction.Ignore);
      foreach (RaycastHit hit in hits)
      {
        if (!hit.collider.transform.IsChildOf(player.transform))
        {
          return false;
        }
      }
      return true;
    }
  }
}
