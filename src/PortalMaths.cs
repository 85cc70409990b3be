using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// How a heading is turned by a pair of openings. Going in against the entry's normal comes out
    /// along the exit's normal, turned half round about the opening's up: the same mirror as
    /// <see cref="PortalPose"/>'s local frame (x and z negated, y kept) that the traversals use.
    /// </summary>
    internal static class PortalMaths
    {
        /// <summary>Half a turn about the opening's own up axis.</summary>
        private static readonly Quaternion HalfTurn = Quaternion.AngleAxis(180f, Vector3.up);

        /// <summary>The rotation that carries anything going into the entry out of the exit.</summary>
        public static Quaternion Turn(PortalPose entry, PortalPose exit)
            => exit.Rotation * HalfTurn * Quaternion.Inverse(entry.Rotation);

        /// <summary>
        /// The turn of a map teleporter: its window into its exit when the teleporter was measured,
        /// otherwise its own forward onto its exit point's forward, about the vertical.
        /// </summary>
        public static Quaternion Turn(Teleporter teleporter)
        {
            if (teleporter == null || teleporter.teleportPoint == null) return Quaternion.identity;
            var found = MapTeleporters.All;
            for (int i = 0; i < found.Count; i++)
                if (found[i].Teleporter == teleporter && found[i].Alive)
                    return Turn(found[i].Pose, found[i].ExitPose);

            Vector3 from = Vector3.ProjectOnPlane(teleporter.transform.forward, Vector3.up);
            Vector3 to = Vector3.ProjectOnPlane(teleporter.teleportPoint.forward, Vector3.up);
            if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return Quaternion.identity;
            return Quaternion.FromToRotation(from.normalized, to.normalized);
        }

        /// <summary>
        /// A velocity that leaves along the exit normal at <paramref name="minSpeed"/> at least; only
        /// its part along the normal is raised, the rest is kept.
        /// </summary>
        public static Vector3 PushOut(Vector3 v, Vector3 exitNormal, float minSpeed)
        {
            Vector3 n = exitNormal.normalized;
            float along = Vector3.Dot(v, n);
            return along >= minSpeed ? v : v + n * (minSpeed - along);
        }
    }
}
