using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The height of the surface under a point of a flat effect, in the effect's own frame (local z
    /// out of the surface), so the effect hugs steps and bumps. Each probe is kept on a 2 cm grid.
    /// </summary>
    internal sealed class SurfaceProbe
    {
        /// <summary>How far off the frame's plane, either way, the surface is looked for.</summary>
        private const float Reach = 0.12f;
        private const float Cell = 0.02f;

        private readonly Transform _frame;
        private readonly Dictionary<long, float> _heights = new Dictionary<long, float>();

        public SurfaceProbe(Transform frame)
        {
            _frame = frame;
        }

        /// <summary>The surface's local z under a local point; 0 where there is none in reach, or a player.</summary>
        public float Z(Vector2 local)
        {
            if (_frame == null) return 0f;
            int x = Mathf.RoundToInt(local.x / Cell), y = Mathf.RoundToInt(local.y / Cell);
            long key = (long)x << 32 | (uint)y;
            if (_heights.TryGetValue(key, out float z)) return z;

            z = 0f;
            Vector3 from = _frame.TransformPoint(new Vector3(x * Cell, y * Cell, Reach));
            if (Physics.Raycast(from, -_frame.forward, out RaycastHit hit, Reach * 2f, PortalPlacement.SolidMask(null), QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<PlayerHealth>() == null)
                z = _frame.InverseTransformPoint(hit.point).z;
            _heights[key] = z;
            return z;
        }
    }
}
