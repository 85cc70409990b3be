// Stand-in for UnityEngine's colliders (Box, Sphere, Capsule, Mesh as its bounds) and CharacterController (collide and slide, plain).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        static readonly List<Collider> live = new List<Collider>();
        internal static List<Collider> Live { get { live.RemoveAll(c => c == null); return new List<Collider>(live); } }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => GetShape(out Shape s) ? s.WorldBounds() : new Bounds(transform.position, Vector3.zero);

        public Collider() { live.Add(this); Rigidbody.Hook(); }
        internal override void Destroyed() => live.Remove(this);

        internal virtual bool GetShape(out Shape shape) { shape = default; return false; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            foreach (RaycastHit h in Physics.Cast(ray.origin, ray.direction, 0f, null, maxDistance, -1, QueryTriggerInteraction.Collide, false, c => c != this))
            { hitInfo = h; return true; }
            hitInfo = default;
            return false;
        }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        internal Shape CapsuleShape(Vector3 center, float radius, float height, int direction)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float r = radius * (direction == 0 ? MaxAbs(scale.y, scale.z) : direction == 2 ? MaxAbs(scale.x, scale.y) : MaxAbs(scale.x, scale.z));
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(scale[direction]) - r);
            Vector3 c = t.TransformPoint(center), along = t.rotation * axis * half;
            return Shape.Capsule(c - along, c + along, r);
        }
    }

    public class BoxCollider : Collider
    {
        /// <summary>
        /// center has only a getter in this stub, so it is always the zero vector, while Unity's
        /// BoxCollider lets it be set.
        /// </summary>
        public Vector3 center { get; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool GetShape(out Shape shape)
        {
            shape = Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size * 0.5f, transform.lossyScale));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool GetShape(out Shape shape)
        {
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
            shape = Shape.Capsule(c, c, radius * Mathf.Max(MaxAbs(s.x, s.y), Mathf.Abs(s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// center, radius, height and direction are read-only in this stub, fixed at zero, 0.5, 2
        /// and the Y axis, while Unity's CapsuleCollider lets each be set.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        public float height { get; } = 2f;
        public int direction { get; } = 1;
        internal override bool GetShape(out Shape shape) { shape = CapsuleShape(center, radius, height, direction); return true; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is read-only and always false in this stub, while Unity lets it be set.
        /// </summary>
        public bool convex { get; }
        internal bool HasTriangles => sharedMesh != null && sharedMesh.triangles.Length >= 3 && sharedMesh.vertexCount > 0;

        internal override bool GetShape(out Shape shape)
        {
            shape = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            shape = Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, transform.lossyScale));
            return true;
        }

        // A ray against the mesh's own front faces, giving the texture coordinates of the point hit.
        internal bool RayMesh(Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3[] v = sharedMesh.vertices; int[] tri = sharedMesh.triangles; Vector2[] uv = sharedMesh.uv, uv2 = sharedMesh.uv2;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = transform.TransformPoint(v[i]);
            bool found = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = w[tri[i]], e1 = w[tri[i + 1]] - a, e2 = w[tri[i + 2]] - a, n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(d, n) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 s = o - a; float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1); float vv = Vector3.Dot(d, q) / det;
                if (vv < 0f || u + vv > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t > maxDistance || (found && t >= hit.distance)) continue;
                var bary = new Vector3(1f - u - vv, u, vv);
                hit = new RaycastHit { m_Collider = this, distance = t, point = o + d * t, normal = n.normalized, barycentricCoordinate = bary, triangleIndex = i / 3 };
                if (uv.Length == v.Length) hit.m_UV = uv[tri[i]] * bary.x + uv[tri[i + 1]] * bary.y + uv[tri[i + 2]] * bary.z;
                hit.m_UV2 = uv2.Length == v.Length ? uv2[tri[i]] * bary.x + uv2[tri[i + 1]] * bary.y + uv2[tri[i + 2]] * bary.z : hit.m_UV;
                found = true;
            }
            return found;
        }
    }

    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        /// <summary>
        /// minMoveDistance and enableOverlapRecovery are fixed here at 0.001 and true, while
        /// Unity's CharacterController lets both be set.
        /// </summary>
        public float minMoveDistance { get; } = 0.001f;
        public bool enableOverlapRecovery { get; } = true;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;

        internal override bool GetShape(out Shape shape) { shape = CapsuleShape(center, radius, height, 1); return true; }

        bool Blocks(Collider c) => c == this || c.transform.IsChildOf(transform) || (Physics.CollisionMask(gameObject.layer) & (1 << c.gameObject.layer)) == 0;

        // Collide and slide: a sideways pass (sliding along what it meets), then an up or down pass; the capsule stays a skin away.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            var hits = new List<ControllerColliderHit>();
            float skin = Mathf.Max(skinWidth, 0.001f);
            // Overlap recovery pushes out of static colliders only, not out of a body's (a weapon held or just given).
            if (enableOverlapRecovery && GetShape(out Shape now))
                t.position += Physics.Recover(Shape.Capsule(now.A, now.B, now.Radius + skin * 0.9f), c => Blocks(c) || c.attachedRigidbody != null);
            CollisionFlags flags = CollisionFlags.None;
            if (motion.magnitude >= minMoveDistance)
            {
                flags |= Pass(new Vector3(motion.x, 0f, motion.z), skin, true, hits);
                // The vertical pass stops at the first hit without sliding, and nothing in this
                // stub limits slopes or climbs steps, unlike Unity's controller with its
                // slopeLimit and stepOffset.
                flags |= Pass(new Vector3(0f, motion.y, 0f), skin, false, hits);
            }
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (t.position - start) / dt : Vector3.zero;
            collisionFlags = flags;
            foreach (ControllerColliderHit hit in hits) Physics.Send(gameObject, "OnControllerColliderHit", hit);
            return flags;
        }

        CollisionFlags Pass(Vector3 left, float skin, bool slide, List<ControllerColliderHit> hits)
        {
            CollisionFlags flags = CollisionFlags.None;
            for (int i = 0; i < 4 && left.sqrMagnitude > 1e-12f; i++)
            {
                GetShape(out Shape s);
                float dist = left.magnitude; Vector3 dir = left / dist;
                List<RaycastHit> found = Physics.Cast(s.A, dir, s.Radius, s.B, dist + skin, -1, QueryTriggerInteraction.Ignore, false, Blocks);
                if (found.Count == 0) { transform.position += left; break; }
                RaycastHit h = found[0];
                float move = Mathf.Max(0f, h.distance - skin);
                transform.position += dir * move;
                flags |= h.normal.y > 0.5f ? CollisionFlags.Below : h.normal.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                hits.Add(new ControllerColliderHit { controller = this, collider = h.collider, point = h.point, normal = h.normal, moveDirection = dir, moveLength = move });
                if (!slide) break;
                left = dir * (dist - move);
                left -= h.normal * Vector3.Dot(left, h.normal);
            }
            return flags;
        }
    }
}
