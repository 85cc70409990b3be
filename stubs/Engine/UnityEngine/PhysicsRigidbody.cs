// Stand-in for UnityEngine's Rigidbody: forces, gravity and velocity stepped in FixedUpdate, stopped by solid colliders; trigger messages (plain).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> all = new List<Rigidbody>();
        Vector3 _force, _torque;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        /// <summary>
        /// angularDrag, useGravity, detectCollisions and maxAngularVelocity are fixed in this stub
        /// at 0.05, true, true and 7, while Unity's Rigidbody lets each be set.
        /// </summary>
        public float angularDrag { get; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; } = true;
        public bool detectCollisions { get; } = true;
        public float maxAngularVelocity { get; } = 7f;
        /// <summary>
        /// constraints has no setter and stays None in this stub, while Unity lets it be set to
        /// freeze axes.
        /// </summary>
        public RigidbodyConstraints constraints { get; }
        /// <summary>
        /// centerOfMass stays zero in this stub, so worldCenterOfMass is just the transform's
        /// position, whereas Unity computes it from the attached colliders unless it is set.
        /// </summary>
        public Vector3 centerOfMass { get; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Rigidbody() { all.Add(this); Hook(); }
        internal override void Destroyed() => all.Remove(this);

        static bool _hooked;
        static float _lastStep = -1f;
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            EngineLoop.PhysicsStep += StepAll;
        }

        bool Own(Collider c) => c.attachedRigidbody == this || (Physics.CollisionMask(gameObject.layer) & (1 << c.gameObject.layer)) == 0;

        // Called by the frame loop once per fixed step.
        internal static void StepAll(float dt)
        {
            if (Time.fixedTime == _lastStep) return;
            _lastStep = Time.fixedTime;
            foreach (Rigidbody body in all.ToArray())
                if (body != null && body.gameObject.activeInHierarchy) body.Step(dt);
            all.RemoveAll(b => b == null);
            Physics.UpdateTriggers();
        }

        void Step(float dt)
        {
            Vector3 force = _force, torque = _torque;
            _force = _torque = Vector3.zero;
            if (isKinematic) return;
            Vector3 v = velocity + force * dt + (useGravity ? Physics.gravity * dt : Vector3.zero);
            v *= Mathf.Clamp01(1f - drag * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            Vector3 w = Vector3.ClampMagnitude((angularVelocity + torque * dt) * Mathf.Clamp01(1f - angularDrag * dt), maxAngularVelocity);
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

            // The body is swept as a sphere as wide as its smallest solid extent; what it meets stops its inward speed.
            Vector3 move = v * dt;
            if (detectCollisions && Solid(out Bounds b))
            {
                float r = Mathf.Max(0.01f, Mathf.Min(b.extents.x, Mathf.Min(b.extents.y, b.extents.z)));
                Vector3 c = b.center;
                Vector3 push = Physics.Recover(Shape.Capsule(c, c, r), Own);
                transform.position += push; c += push;
                for (int i = 0; i < 3 && move.sqrMagnitude > 1e-12f; i++)
                {
                    float dist = move.magnitude; Vector3 dir = move / dist;
                    List<RaycastHit> hits = Physics.Cast(c, dir, r, null, dist + 0.005f, -1, QueryTriggerInteraction.Ignore, false, Own);
                    if (hits.Count == 0) { transform.position += move; move = Vector3.zero; break; }
                    RaycastHit h = hits[0];
                    float step = Mathf.Max(0f, h.distance - 0.005f);
                    transform.position += dir * step; c += dir * step;
                    float into = Vector3.Dot(v, h.normal);
                    if (into < 0f) v -= h.normal * into;
                    move = dir * (dist - step);
                    move -= h.normal * Vector3.Dot(move, h.normal);
                }
            }
            else transform.position += move;
            velocity = v;
            angularVelocity = w;
            if (w.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }

        bool Solid(out Bounds b)
        {
            b = default; bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                if (any) b.Encapsulate(c.bounds); else b = c.bounds;
                any = true;
            }
            return any;
        }
    }

    public static partial class Physics
    {
        // The way out of every solid collider a shape presses into (skip leaves some out).
        internal static Vector3 Recover(Shape shape, Func<Collider, bool> skip)
        {
            Vector3 total = Vector3.zero;
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (Collider c in Collider.Live)
                {
                    if (!Accepts(c, -1, QueryTriggerInteraction.Ignore) || skip(c) || !c.GetShape(out Shape s)) continue;
                    if (!Shape.Penetration(shape, s, out Vector3 dir, out float depth) || depth <= 1e-4f) continue;
                    Vector3 push = dir * (depth + 1e-3f);
                    shape.A += push; shape.B += push; shape.C += push; total += push;
                    moved = true;
                }
                if (!moved) break;
            }
            return total;
        }

        // OnTriggerEnter/Stay/Exit between triggers and moving colliders (those with a Rigidbody, and CharacterControllers).
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        internal static void UpdateTriggers()
        {
            List<Collider> live = Collider.Live;
            var colliders = new List<(Collider c, Shape s, Bounds b, bool mover, Rigidbody body)>();
            foreach (Collider c in live)
            {
                if (!Accepts(c, -1, QueryTriggerInteraction.Collide) || !c.GetShape(out Shape s)) continue;
                Rigidbody body = c.attachedRigidbody;
                colliders.Add((c, s, s.WorldBounds(), body != null || c is CharacterController, body));
            }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                var m = colliders[i];
                if (!m.mover) continue;
                for (int j = 0; j < colliders.Count; j++)
                {
                    var o = colliders[j];
                    if (i == j || (!m.c.isTrigger && !o.c.isTrigger) || (o.mover && j < i) || (m.body != null && m.body == o.body)) continue;
                    if ((CollisionMask(m.c.gameObject.layer) & (1 << o.c.gameObject.layer)) == 0 || !m.b.Intersects(o.b) || !m.s.Overlaps(o.s)) continue;
                    now.Add((m.c, o.c));
                }
            }
            foreach (var pair in now) Tell(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null) Tell(pair, "OnTriggerExit");
            touching = now;
        }

        static void Tell((Collider a, Collider b) pair, string message)
        {
            TellOne(pair.a, pair.b, message);
            TellOne(pair.b, pair.a, message);
        }

        static void TellOne(Collider self, Collider other, string message)
        {
            Send(self.gameObject, message, other);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) Send(body.gameObject, message, other);
        }
    }
}
