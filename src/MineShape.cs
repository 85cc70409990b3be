using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// Mine Portals share one boundary.
  ///
  /// Each angle of a Mine Portal's rim is grown outward from the centre until the surface runs
  /// out, the line from its hub is blocked, the partner's half of a shared surface begins, or
  /// another player's portal is in the way. The partner's reach is mirrored across and the
  /// smaller of the two is kept, so both portals measure the same window.
  ///
  /// Only this measured shape is replicated.
  /// </summary>
  internal static class MineShape
  {
    /// <summary>Eight centimetre steps outward before the search narrows.</summary>
    private const float Step = 0.08f;


    /// <summary>The first sample, ten centimetres from the centre.</summary>
    private const float FirstStep = 0.1f;

    /// <summary>How far another player's portal is grown when a sample is tested against it.</summary>
    private const float OtherPortalGap = 0.1f;

    /// <summary>Fifteen centimetres: the lift off the surface, and the margin kept from the partner's half.</summary>
    private const float PartnerGap = 0.15f;

    /// <summary>
    /// The harmonised mine radius.  Both Mine Portals measure this one surface, and the
    /// drawn window is the same window.
    /// </summary>
    public static float[] Shared(GameObject owner, PortalPose a, PortalPose b)
    {
      PortalShape.EnsureMeasured();
      PortalPlacement.BeginReach();

      // The cap is the smaller of the two surfaces' limits, so neither portal is measured past
      // what the other allows.
      float cap = Mathf.Min(PortalShape.MineRadiusFor(a.Normal), PortalShape.MineRadiusFor(b.Normal));
      float[] ra = Reach(owner, a, b, cap);
      float[] rb = Reach(owner, b, a, cap);
      float[] mirroredB = Mirrored(rb);
      float[] shared = new float[PortalDims.Directions];
      for (int i = 0; i < shared.Length; i++)
      {
        // Keeping the smaller reach in each direction makes both sides of the window agree.
        shared[i] = Mathf.Min(ra[i], mirroredB[i]);
      }
      Plugin.Log.LogInfo(string.Format("Mine Portal reach (cap {0:F2} m, from +x anticlockwise): A [{1}], B [{2}]",
        cap, Join(ra), Join(rb)));
      return shared;
    }

    /// <summary>B's boundary's direction over the same beam, in A's local coordinates.</summary>
    public static float[] Mirrored(float[] radii)
    {
      // Direction i reads B's direction n/2 − i, which reflects it across the local y-axis. Index
      // 0 reads 16, 8 reads 8, and 24 reads 24. The double modulo keeps the index non-negative,
      // since C# % can return negatives.
      int n = PortalDims.Directions;
      float[] m = new float[n];
      for (int i = 0; i < n; i++)
      {
        m[i] = radii[((n / 2 - i) % n + n) % n];
      }
      return m;
    }

    /// <summary>
    /// Do these per-direction radii contain every sample of the standard window?
    /// </summary>
    public static bool HoldsStandard(float[] radii)
    {
      PortalDims dims = PortalDims.Circle(0f, radii);
      foreach (Vector2 c in PortalShape.Standard.Samples)
      {
        // The small tolerance lets samples lying exactly on the rim pass despite rounding.
        if (!dims.Inside(new Vector3(c.x, c.y, 0f), 1.0001f))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// How far one Mine Portal's beam reaches, in metres, in 32 directions starting along its
    /// own +x and going anticlockwise.
    /// </summary>
    private static float[] Reach(GameObject owner, PortalPose pose, PortalPose partner, float cap)
    {
      int n = PortalDims.Directions;
      float[] radii = new float[n];
      // Lifted off its own surface, so the line from the hub does not hit the surface itself.
      Vector3 lift = pose.Normal * PartnerGap;
      Vector3 hub = pose.Position + lift;
      // The two count as one surface when their normals are within about 26° (cosine 0.9) and the
      // partner lies within 20 cm of this plane.
      bool sharedSurface = Vector3.Dot(pose.Normal, partner.Normal) > 0.9f && Mathf.Abs(pose.ToLocal(partner.Position).z) < 0.2f;
      Vector3 toPartner = partner.Position - pose.Position;
      for (int i = 0; i < n; i++)
      {
        float angle = 2f * Mathf.PI * i / n;
        Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        // Step outward until a sample is not free, then halve the gap four times.
        float free = 0f;
        float blocked = -1f;
        // The 0.0001 absorbs float drift in the running sum, so a step that lands on the cap is
        // still tested.
        for (float s = FirstStep; s <= cap + 0.0001f; s += Step)
        {
          if (!Free(owner, pose, hub, lift, dir * s, sharedSurface, toPartner))
          {
            blocked = s;
            break;
          }
          free = s;
        }
        // No sample was blocked in this direction, so the reach is the cap.
        if (blocked < 0f)
        {
          radii[i] = cap;
          continue;
        }
        // Four halvings narrow the edge to a sixteenth of the gap: 5 mm for an 8 cm step. If the
        // very first sample is blocked, the search runs between 0 and 10 cm.
        for (int pass = 0; pass < 4; pass++)
        {
          float mid = (free + blocked) * 0.5f;
          if (Free(owner, pose, hub, lift, dir * mid, sharedSurface, toPartner)) { free = mid; }
          else { blocked = mid; }
        }
        radii[i] = free;
      }
      return radii;
    }

    /// <summary>
    /// Does a sample along one direction still belong to this Mine Portal?  It must lie on the
    /// surface, be in clear line of the hub, stay on its own half of a surface shared with the
    /// partner, and lie clear of every other player's portal.
    /// </summary>
    private static bool Free(GameObject owner, PortalPose pose, Vector3 hub, Vector3 lift, Vector2 local, bool sharedSurface, Vector3 toPartner)
    {
      Vector3 at = pose.ToWorld(new Vector3(local.x, local.y, 0f));
      if (!PortalPlacement.ReachSurface(at, pose.Normal))
      {
        return false;
      }
      if (PortalPlacement.ReachBlocked(hub, at + lift))
      {
        return false;
      }
      // Refuses samples past the midpoint towards the partner, less 15 cm. With partners 2 m
      // apart, each stops at 0.85 m, leaving 30 cm between them. The length check avoids dividing
      // by zero when both sit in one place.
      if (sharedSurface && toPartner.sqrMagnitude > 0.0001f && Vector3.Dot(at - pose.Position, toPartner) / toPartner.magnitude > toPartner.magnitude * 0.5f - PartnerGap)
      {
        return false;
      }
      foreach (Portal other in PortalManager.All)
      {
        // The owner's own portals are skipped here; the partner is handled by the half test above.
        if (other.OwnerPlayer == owner)
        {
          continue;
        }
        Vector3 l = other.Pose.ToLocal(at);
        // Another portal blocks only near its own plane, within 30 cm, and with its opening grown
        // by 10 cm.
        if (Mathf.Abs(l.z) < 0.3f && other.Dims.InsideGrown(l, OtherPortalGap))
        {
          return false;
        }
      }
      return true;
    }

    private static string Join(float[] radii)
    {
      string[] parts = new string[radii.Length];
      for (int i = 0; i < radii.Length; i++)
      {
        parts[i] = radii[i].ToString("F2");
      }
      return string.Join(" ", parts);
    }

    /// <summary>
    /// Stores centimetres in one byte, which covers 0 to 2.55 m at 1 cm resolution. Larger radii
    /// clamp to 2.55 m and negative ones to 0. For example, 1.234 m packs as 123 and unpacks as
    /// 1.23 m.
    /// </summary>
    public static byte[] Pack(float[] radii)
    {
      byte[] bytes = new byte[radii.Length];
      for (int i = 0; i < radii.Length; i++)
      {
        bytes[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(radii[i] * 100f), 0, 255);
      }
      return bytes;
    }

    public static float[] Unpack(byte[] bytes)
    {
      float[] radii = new float[bytes.Length];
      for (int i = 0; i < bytes.Length; i++)
      {
        radii[i] = bytes[i] / 100f;
      }
      return radii;
    }
  }
}
