namespace PortalGun;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Burnt marks a Portal leaves on the surface it was opened against.
/// They hold and fade like the map's bullet holes, and never stack
/// past MaxMarks.
/// </summary>
internal static class PortalMarks
{
    public const string Name = "PortalMark";

    /// <summary>
    /// Kept in creation order, so First is always the oldest mark.
    /// </summary>
    private static readonly LinkedList<PortalMark> Live = new LinkedList<PortalMark>();

    /// <summary>The most at once.</summary>
    private const int MaxMarks = 48;

    /// <summary>Falls back so, when no bullet hole was to be measured.</summary>
    private const float FallbackLife = 10f;
    private const float FallbackFade = 1f;
    /// <summary>Whether the bullet holes' lifetimes were read yet.</summary>
    private static bool _read;
    private static float _life = FallbackLife;
    private static float _fade = FallbackFade;

    /// <summary>How far a mark may come before another Portal's edge.</summary>
    private const float ClearOfPortal = 0.15f;

    /// <summary>Off while the player's settings reduce visual effects.</summary>
    public static bool Allowed
    {
        get
        {
            var settings = Settings.Instance;
            return settings == null || !settings.reduceVFX;
        }
    }

    /// <summary>
    /// The mark for one cut, parented to the surface it was made in.
    /// The oldest marks come off once more than MaxMarks stand.
    /// </summary>
    public static PortalMark New(string what, Vector3 position, Quaternion rotation, Transform surface)
    {
        if (!Allowed) return null;
        ReadBulletHoles();
        var go = new GameObject(Name);
        go.transform.SetPositionAndRotation(position, rotation);
        // World pose kept, so the mark stays where it was cut and then moves with its surface.
        if (surface != null) go.transform.SetParent(surface, true);
        go.name = Name;
        var mark = go.AddComponent<PortalMark>();
        mark.Begin(what, _life, _fade);
        Live.AddLast(mark);
        // The oldest marks go first. An entry already destroyed compares null and is only dropped
        // from the list.
        while (Live.Count > MaxMarks)
        {
            PortalMark old = Live.First.Value;
            Live.RemoveFirst();
            if (old != null) Object.Destroy(old.gameObject);
        }
        return mark;
    }

    /// <summary>Taken off the ledger once it has destroyed itself.</summary>
    internal static void Forget(PortalMark mark) => Live.Remove(mark);

    /// <summary>
    /// Whether a world point lies within an open Portal's Opening, grown
    /// by ClearOfPortal, the Portal at the ignored pose aside.
    /// </summary>
    public static bool Covered(Vector3 world, PortalPose? ignore)
    {
        var all = PortalManager.All;
        for (int i = 0; i < all.Count; i++)
        {
            PortalPose pose = all[i].Pose;
            // Only ANOTHER Portal counts.
            if (ignore.HasValue && pose.Position == ignore.Value.Position
                && pose.Normal == ignore.Value.Normal) continue;
            Vector3 local = pose.ToLocal(world);
            // Points 0.25 or more off a Portal's plane never count as covered by it.
            if (Mathf.Abs(local.z) >= 0.25f) continue;
            // The Opening's own shape, round or square.
            if (all[i].Dims.InsideGrown(local, ClearOfPortal)) return true;
        }
        return false;
    }

    /// <summary>Reclips every live mark once the Portals changed.</summary>
    public static void PortalsChanged()
    {
        foreach (var mark in Live) if (mark != null) mark.Clip();
    }

    /// <summary>
    /// Reads the hold and fade off the first map gun's bullet hole decal
    /// found. Once, at first use.
    /// </summary>
    private static void ReadBulletHoles()
    {
        if (_read) return;
        // Set before the search, so a failed search is never repeated and the fallbacks stay.
        _read = true;
        foreach (var weapon in Resources.FindObjectsOfTypeAll<Weapon>())
        {
            if (weapon == null || weapon.bulletHole == null
                || weapon.name.StartsWith("Portal")) continue;
            var decal = weapon.bulletHole.GetComponentInChildren<WFX_BulletHoleDecal>(true);
            if (decal == null) continue;
            float lifetime = decal.lifetime;
            float original = lifetime;
            string cut = "";
            // The object may destroy itself sooner than the decal's lifetime,
            // once its non-looping particles have run out (CFX_AutoDestructShuriken).
            var destruct = weapon.bulletHole.GetComponent<CFX_AutoDestructShuriken>();
            var particles = weapon.bulletHole.GetComponent<ParticleSystem>();
            if (destruct != null && particles != null && !particles.main.loop)
            {
                // Measure its own and its children's particles, rounded up to the
                // half second.
                float length = particles.main.duration + particles.main.startLifetime.constantMax;
                foreach (var child in weapon.bulletHole.GetComponentsInChildren<ParticleSystem>(true))
                    length = Mathf.Max(length, child.main.duration + child.main.startLifetime.constantMax);
                // Rounded up to the half second, plus half a second. A length of 2.3 s gives
                // ceil(4.6) = 5 halves, so 2.5 + 0.5 = 3.0 s.
                length = Mathf.Ceil(length / 0.5f) * 0.5f + 0.5f;   // settle, half second spare
                if (length < lifetime)
                {
                    lifetime = length;
                    cut = $", its object ends at {length:F1} s";
                }
            }
            float portion = Mathf.Clamp01(decal.fadeoutpercent / 100f);
            // The fade is a share of the decal's full lifetime and is then held within the
            // lifetime actually used. A lifetime of 20 s at 25% gives a hold of 15 s and a fade of
            // 5 s. When the object ends at 3 s, the hold is 0 and the fade 3 s.
            _fade = decal.lifetime * portion;
            _life = Mathf.Max(0f, lifetime - Mathf.Min(_fade, lifetime));
            _fade = lifetime - _life;
            Plugin.Log.LogInfo($"Portal marks last as {weapon.name}'s bullet holes "
                + $"({weapon.bulletHole.name}: lifetime {original:F1} s, fading over the "
                + $"last {decal.fadeoutpercent:F0}%{cut}): hold {_life:F1} s, fade {_fade:F1} s");
            // Only the first map gun that qualifies is read.
            return;
        }
        Plugin.Log.LogInfo($"Portal marks: no bullet hole found on a map gun; they hold {_life:F1} s " +
                           $"and fade {_fade:F1} s");
    }

    /// <summary>
    /// Cracks after a fracture: a crisp star, then the jagged fissures a
    /// shattering throws across the glass. Everything is seeded, so every
    /// viewer cuts the same crack; returns how far the furthest one runs.
    /// </summary>
    public static float Fissure(FlatFx fx, FlatFx glow, Vector2 at, float size, int count, int seed,
        System.Func<Vector2, float> z)
    {
        // Hairline soot, plus the same glass twice over in a whited-out
        // copy that never darkens: the crack reads on dark and on bright.
        Color soot = new Color(0.05f, 0.04f, 0.035f, 0.8f);
        Color halo = new Color(1f, 1f, 1f, 0.4f);
        // Every draw comes from this one seeded stream, in a fixed order. Adding, removing or
        // reordering a draw changes every later crack, though viewers still agree with each other.
        var rnd = new System.Random(seed);
        float R(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);

        void Draw(List<Vector2> pts, float[] tags, float w0, float w1)
        {
            fx.Line(pts, w0, w1, soot, z, 0.0015f, tags);
            if (glow == null) return;
            glow.Line(pts, w0 * 2.6f, w1 * 2.6f, halo, z, 0.0020f, tags);
            glow.Line(pts, w0 * 0.55f, w1 * 0.55f, Color.white, z, 0.0030f, tags);
        }

        // Starts at the star's outer radius, so a crack with no lines still reports the impact's
        // size.
        float reach = 0.05f * size;
        // The impact itself, seated a hair above the glass: crisp, and
        // whitened in the glowing visor so it reads on a dark crack too.
        fx.Fan(at, Star(rnd, 7, 0.025f * size, 0.05f * size), soot, z, 0.0010f, 1f);
        glow?.Fan(at, Star(rnd, 7, 0.04f * size, 0.09f * size), Color.white, z, 0.0035f, 1f);
        // The primary lines strike out evenly spaced, jittered; each long
        // enough earns a forked branch off its middle stretch.
        float first = R(0f, 360f);
        for (int i = 0; i < count; i++)
        {
            // Even slots, each jittered by up to 0.3 of a slot. With a count of 4, the slots are
            // 90 degrees apart and each moves up to 27 degrees.
            float angle = first + 360f * (i + R(-0.3f, 0.3f)) / count;
            Vector2 dir = FlatFx.Rotate(Vector2.right, angle);
            float start = 0.03f * size;
            var line = FlatFx.Crack(rnd, at + dir * start, dir, size * R(0.35f, 0.7f), 0.04f, 22f, 0.1f);
            float[] arc = FlatFx.Along(line, start);
            Draw(line, arc, 0.026f * size, 0.005f);
            reach = Mathf.Max(reach, arc[arc.Length - 1]);
            // Five or more points keep forkIndex - 1 and forkIndex + 1 in range. With 5 points, forkIndex is 1 or 2.
            if (line.Count >= 5)
            {
                int forkIndex = rnd.Next(line.Count / 3, 2 * line.Count / 3);
                Vector2 along = line[forkIndex + 1] - line[forkIndex - 1];
                float tilt = (R(0f, 1f) < 0.5f ? -1f : 1f) * R(25f, 55f);
                var branch = FlatFx.Crack(rnd, line[forkIndex], FlatFx.Rotate(along, tilt),
                    (arc[arc.Length - 1] - arc[forkIndex]) * R(0.4f, 0.7f), 0.035f, 26f, 0.1f);
                // Arc tags carry on from the fork's distance, so the branch continues the primary
                // line's taper.
                var branchArc = FlatFx.Along(branch, arc[forkIndex]);
                Draw(branch, branchArc, 0.015f * size, 0.004f);
                reach = Mathf.Max(reach, branchArc[branchArc.Length - 1]);
            }
        }
        return reach;
    }

    /// <summary>A seeded starburst: spoked points, each jittered off its own even slot.</summary>
    internal static Vector2[] Star(System.Random rnd, int points, float r0, float r1)
    {
        // Twice the points: even entries are outer spokes near r1, odd ones are inner notches near
        // r0.
        Vector2[] pts = new Vector2[points * 2];
        for (int i = 0; i < pts.Length; i++)
        {
            // Each point is jittered up to a quarter slot either way off its even angle.
            float angle = 2f * Mathf.PI * (i + ((float)rnd.NextDouble() - 0.5f) * 0.5f) / pts.Length;
            float r = i % 2 == 0
                ? r1 * (0.7f + 0.6f * (float)rnd.NextDouble())
                : r0 * (0.8f + 0.4f * (float)rnd.NextDouble());
            pts[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
        }
        return pts;
    }

    /// <summary>One tinted colour with a clamped alpha.</summary>
    internal static Color Fade(Color c, float alpha) { c.a = Mathf.Clamp01(alpha); return c; }
}
