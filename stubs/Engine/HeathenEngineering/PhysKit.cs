// Stand-in for Heathen's PhysKit ballistics: a path of timed steps, and a follower that moves its
// object along planned paths in LateUpdate.
using System.Collections.Generic;
using UnityEngine;

namespace HeathenEngineering.PhysKit
{
    public struct Step
    {
        public Vector3 position;
        public Vector3 velocity;
        public float time;

        public Step(Vector3 position, Vector3 velocity, float time)
        {
            this.position = position;
            this.velocity = velocity;
            this.time = time;
        }
    }

    public struct BallisticsData
    {
        public float radius;
    }

    public struct BallisticPath
    {
        public Step[] steps;
        public float flightTime;
        public float flightDistance;
        public RaycastHit? impact;

        // The state at a time into the path, between the two steps around it.
        public Step Lerp(float time)
        {
            if (steps == null || steps.Length == 0) return default;
            if (time <= steps[0].time) return steps[0];
            for (int i = 1; i < steps.Length; i++)
            {
                if (steps[i].time < time) continue;
                Step a = steps[i - 1], b = steps[i];
                float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                return new Step(Vector3.Lerp(a.position, b.position, t), Vector3.Lerp(a.velocity, b.velocity, t), time);
            }
            return steps[steps.Length - 1];
        }
    }

    public class BallisticPathFollow : MonoBehaviour
    {
        public BallisticsData projectile;
        public List<BallisticPath> path;
        public bool playing;
        public float time;
        public int previous;

        // Moves along the path segment holding the current time; at the end the object stops following.
        private void LateUpdate()
        {
            if (!playing || path == null || path.Count == 0) return;
            time += Time.deltaTime;
            float start = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                if (start + path[i].flightTime > time)
                {
                    previous = i;
                    Place(path[i].Lerp(time - start));
                    return;
                }
                start += path[i].flightTime;
            }
            Step[] last = path[path.Count - 1].steps;
            if (last != null && last.Length > 0) Place(last[last.Length - 1]);
            playing = false;
        }

        private void Place(Step step)
        {
            transform.position = step.position;
            if (step.velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(step.velocity);
        }
    }
}
