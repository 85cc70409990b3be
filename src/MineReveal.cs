using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// A Mine Portal does not simply exist from the moment it opens. Its rim grows out from a
  /// small starting disc, so the gun reads as forming a window rather than popping one.
  /// </summary>
  internal static class MineReveal
  {
    /// <summary>How long the window takes to reach its full size.</summary>
    public const float Duration = 0.35f;

    /// <summary>The starting disc's radius, in metres.</summary>
    private const float StartRadius = 0.15f;

    /// <summary>
    /// The reveal front's radius at the given age, eased outward. The rim samples are clipped
    /// to it every frame, so nothing pokes past the opening front.
    /// </summary>
    public static float Front(float since, float full)
    {
      if (since >= Duration)
      {
        return full;
      }
      // Eased out cubically from the starting disc to the full size.
      float t = Mathf.Clamp01(since / Duration);
      float inv = 1f - t;
      return Mathf.Lerp(StartRadius, full, 1f - inv * inv * inv);
    }

    /// <summary>The opening time at which the front first reaches the given radius.</summary>
    public static float ReachedAt(float radius, float full)
    {
      // A window no larger than the starting disc is reached at once. This also keeps the division
      // below from being by zero or a negative number.
      if (full <= StartRadius)
      {
        return 0f;
      }
      float scale = Mathf.Clamp01((radius - StartRadius) / (full - StartRadius));
      // This is the inverse of Front. Since scale = 1 − (1 − t)³, t = 1 − (1 − scale)^(1/3). Radii
      // at or below the start give 0.
      return Duration * (1f - Mathf.Pow(1f - scale, 1f / 3f));
    }

    /// <summary>
    /// Squash a rim's samples into the reveal front.
    /// </summary>
    public static Vector2[] Clip(Vector2[] loop, float front)
    {
      Vector2[] result = new Vector2[loop.Length];
      for (int i = 0; i < loop.Length; i++)
      {
        result[i] = Clip(loop[i], front);
      }
      return result;
    }

    /// <summary>
    /// Squash one point into the reveal front: a point outside it is pulled in along its own
    /// direction.
    /// </summary>
    public static Vector2 Clip(Vector2 p, float front)
    {
      float radius = p.magnitude;
      if (radius <= front)
      {
        return p;
      }
      return p * (front / radius);
    }

    /// <summary>
    /// The portal's dims during a reveal: each direction's radius capped at the front.
    /// </summary>
    public static PortalDims Revealed(PortalDims full, float front)
    {
      float[] radii = new float[PortalDims.Directions];
      for (int i = 0; i < radii.Length; i++)
      {
        // Without per-direction radii, the window is a circle of HalfWidth. With them, Radii must
        // hold at least 32 entries.
        float directional = full.Radii != null ? full.Radii[i] : full.HalfWidth;
        radii[i] = Mathf.Min(directional, front);
      }
      return PortalDims.Circle(0f, radii);
    }
  }
}
